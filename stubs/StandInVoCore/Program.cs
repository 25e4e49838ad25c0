// Stand-in for a VoCore USB screen (hardware), which cannot be had here. It takes the frames the
// hub's DashVoCoreDevice writes to a path that is not a WinUSB path: each is a 6-byte draw header
// (0x00, 0x2C, payload length as 32-bit little-endian) and an RGB565 picture. It prints one line a
// frame.
//
//   dotnet run --project stubs/StandInVoCore
//
// It opens a named pipe (Windows) or a FIFO (elsewhere) and prints its path; set the hub's
// CALNEVO_VOCORE_PATH to that path and the Dash outputs list it as a VoCore screen.
using System.IO.Pipes;
using System.Runtime.InteropServices;

const string PipeName = "calnevo-vocore";
var path = OperatingSystem.IsWindows() ? @"\\.\pipe\" + PipeName : Path.Combine(Path.GetTempPath(), PipeName);
if (!OperatingSystem.IsWindows() && !File.Exists(path) && mkfifo(path, 0x1B6) != 0)
{
    Console.Error.WriteLine($"could not create {path}");
    return 1;
}

Console.WriteLine(path);
var frames = 0;
while (true)
{
    // The hub opens the screen for each idle screen and each running output, and closes it after.
    using Stream input = OperatingSystem.IsWindows() ? await ConnectPipeAsync() : new FileStream(path, FileMode.Open, FileAccess.Read);
    var header = new byte[6];
    while (input.ReadAtLeast(header, 6, throwOnEndOfStream: false) == 6)
    {
        if (header[0] != 0x00 || header[1] != 0x2C)
        {
            Console.WriteLine($"unknown command {header[0]:X2} {header[1]:X2}");
            break;
        }

        var frame = new byte[BitConverter.ToInt32(header, 2)];
        if (input.ReadAtLeast(frame, frame.Length, throwOnEndOfStream: false) < frame.Length) break;
        int first = frame.Length >= 2 ? frame[0] | frame[1] << 8 : 0;
        Console.WriteLine($"frame {++frames}: {frame.Length} bytes, first pixel #{(first >> 11) << 3:X2}{((first >> 5) & 0x3F) << 2:X2}{(first & 0x1F) << 3:X2}");
    }
}

static async Task<Stream> ConnectPipeAsync()
{
    var pipe = new NamedPipeServerStream(PipeName, PipeDirection.In);
    await pipe.WaitForConnectionAsync();
    return pipe;
}

[DllImport("libc", SetLastError = true)]
static extern int mkfifo(string path, int mode);
