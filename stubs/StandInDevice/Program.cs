// Stand-in for the Calnevo serial devices (WIND fans, HYDRO pump, the Rumble pedal kit), which
// are hardware and cannot be had here. It speaks the hub's line protocol (README, "Serial line
// protocol"): it answers IDENTIFY with an IDENTITY line and prints every other line it receives.
//
//   dotnet run --project stubs/StandInDevice -- WIND|HYDRO|RUMBLE [port]
//
// With a port (a COM port of a virtual null-modem pair on Windows, for example) it plays the device
// there; without one it opens a pseudo-terminal and prints its path, which the hub can open as its
// serial port.
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

var kind = args.Length > 0 ? args[0].ToUpperInvariant() : "";
if (kind is not ("WIND" or "HYDRO" or "RUMBLE"))
{
    Console.Error.WriteLine("usage: StandInDevice WIND|HYDRO|RUMBLE [port]");
    return 2;
}

var identity = $"IDENTITY={kind},Calnevo {kind} stand-in,1.0.0,SIM,SIM-{kind[0]}001" + (kind == "RUMBLE" ? ",2" : "");
Stream stream;
if (args.Length > 1)
{
    var port = new SerialPort(args[1], 115200);
    port.Open();
    stream = port.BaseStream;
    Console.WriteLine($"{kind} on {args[1]}");
}
else
{
    var master = Native.posix_openpt(2 | 0x100);
    if (master < 0 || Native.grantpt(master) != 0 || Native.unlockpt(master) != 0)
    {
        Console.Error.WriteLine("No pseudo-terminal could be opened; name a serial port.");
        return 1;
    }

    var name = new byte[128];
    Native.ptsname_r(master, name, name.Length);
    stream = new FileStream(new SafeFileHandle(master, true), FileAccess.ReadWrite, 1);
    Console.WriteLine($"{kind} on {Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0))}");
}

var line = new StringBuilder();
var buffer = new byte[256];
while (true)
{
    int count;
    try
    {
        count = stream.Read(buffer, 0, buffer.Length);
    }
    catch (IOException)
    {
        // A pseudo-terminal reports an error while no program has its port open.
        Thread.Sleep(100);
        continue;
    }

    foreach (var c in Encoding.ASCII.GetString(buffer, 0, count))
    {
        if (c != '\n')
        {
            line.Append(c);
            continue;
        }

        var command = line.ToString().Trim();
        line.Clear();
        if (command == "IDENTIFY")
        {
            stream.Write(Encoding.ASCII.GetBytes(identity + "\n"));
            stream.Flush();
        }
        else if (command.Length > 0)
        {
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {command}");
        }
    }
}

static class Native
{
    [DllImport("libc")] public static extern int posix_openpt(int flags);
    [DllImport("libc")] public static extern int grantpt(int fd);
    [DllImport("libc")] public static extern int unlockpt(int fd);
    [DllImport("libc")] public static extern int ptsname_r(int fd, byte[] buffer, nint length);
}
