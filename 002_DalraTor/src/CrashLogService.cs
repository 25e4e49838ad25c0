/*
 * Appends crash reports to a text log under the local application data folder. Once the file
 * reaches 2 MiB, it is rotated to a single ".previous" copy. A static lock serializes writers
 * within the process, and any failure while writing is swallowed, so logging a crash raises
 * nothing new.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace DalraTor;
public static class CrashLogService
{
    /// <summary>
    /// 2 * 1024 * 1024 = 2,097,152 bytes; the size is checked before appending, so one entry can
    /// push the file past it.
    /// </summary>
    private const long MaximumCurrentLogBytes = 2L * 1024 * 1024;
    private static readonly object Sync = new();
    public static string DefaultPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calnevo", "BroadcastStudio", "crash.log");
    public static void Write(string path, string source, Exception exception, string? recovery = null)
    {
        try
        {
            lock (Sync)
            {
                var directory = Path.GetDirectoryName(path);
                // A bare file name such as "crash.log" has no directory part, so nothing is
                // written.
                if (string.IsNullOrWhiteSpace(directory)) return;
                Directory.CreateDirectory(directory);
                // Overwrite is true, so only one older generation is kept.
                if (File.Exists(path) && new FileInfo(path).Length >= MaximumCurrentLogBytes) File.Move(path, path + ".previous", true);
                var version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unbekannt";
                var entry = new StringBuilder()
                    .AppendLine("============================================================")
                    .AppendLine($"ZEIT (UTC): {DateTime.UtcNow:O}")
                    .AppendLine($"QUELLE: {Limit(source, 120)}")
                    .AppendLine($"VERSION: {version}")
                    .AppendLine($"WINDOWS: {Environment.OSVersion}")
                    .AppendLine($"PROZESS: {Environment.ProcessId}");
                // The recovery text is cut to 500 characters, and the source to 120.
                if (!string.IsNullOrWhiteSpace(recovery))
                    entry.AppendLine($"NOTSICHERUNG: {Limit(recovery, 500)}");
                entry.AppendLine(exception.ToString()).AppendLine();
                // UTF8Encoding(false) writes no byte order mark.
                File.AppendAllText(path, entry.ToString(), new UTF8Encoding(false));
            }
        }
        catch
        {
        }
    }
    private static string Limit(string value, int maximum) => value.Length <= maximum ? value : value[..maximum];
}
