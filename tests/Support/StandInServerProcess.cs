/*
 * Launches the StandInServer build as a child dotnet process on port 0, so the system picks a free
 * port, and learns the real address from the server's console output. As an xUnit class fixture,
 * one server serves every test of a class.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace BridaLor.Tests.Support;

/// <summary>
/// Starts stubs/StandInServer (built by the solution) on a free loopback port and stops it on
/// Dispose. BaseAddress is where it listens, e.g. http://127.0.0.1:40123/.
/// </summary>
public sealed class StandInServerProcess : IDisposable
{
    private readonly Process _process;

    public StandInServerProcess()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "BridaLor.slnx"))) root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar))!;
        var dll = Path.Combine(root, "stubs", "StandInServer", "bin", "Debug", "net10.0", "StandInServer.dll");
        _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls http://127.0.0.1:0")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        })!;
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < deadline)
        {
            // Reads output line by line until the listening address is logged; end of output means
            // the process has exited, and its error output goes into the exception. The deadline
            // is checked only between lines.
            var line = _process.StandardOutput.ReadLine() ?? throw new InvalidOperationException("Stand-in server ended: " + _process.StandardError.ReadToEnd());
            var match = Regex.Match(line, @"Now listening on: (http://127\.0\.0\.1:\d+)");
            if (!match.Success) continue;
            BaseAddress = new Uri(match.Groups[1].Value + "/");
            // Keeps draining the output so the server never blocks on a full pipe.
            _ = _process.StandardOutput.ReadToEndAsync();
            return;
        }
        Dispose();
        throw new TimeoutException("Stand-in server did not start.");
    }

    public Uri BaseAddress { get; } = null!;

    public void Dispose()
    {
        // The process can exit between the check and Kill, and the exception that raises is
        // ignored.
        try { if (!_process.HasExited) _process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        _process.Dispose();
    }
}
