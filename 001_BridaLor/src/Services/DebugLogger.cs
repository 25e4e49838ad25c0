using System.Diagnostics;
using System.IO;

namespace BridaLor.Services;

/// <summary>
/// Appends time-stamped lines to %LocalAppData%\BridaLor\debug.log and the debugger output. Logging
/// never throws: a line that cannot be written is dropped.
/// </summary>
public static class DebugLogger
{
    private static readonly object Sync = new();

    public static string LogPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BridaLor", "debug.log");

    public static void Log(string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}";
        Debug.WriteLine(line);
        try
        {
            lock (Sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, line + Environment.NewLine);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}

/// <summary>
/// The module-side name of the hub's log; VisionView names it through a using alias.
/// </summary>
public static class ModuleLogger
{
}
