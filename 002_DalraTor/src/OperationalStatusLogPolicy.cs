using System.Text.RegularExpressions;

namespace DalraTor;

/// <summary>
/// Keeps repeated status texts out of the logs: one status is recorded when it changes, and the
/// same status again only after the repeat interval.
/// </summary>
public sealed class OperationalStatusLogPolicy
{
    static readonly TimeSpan RepeatInterval = TimeSpan.FromSeconds(30);
    string _lastStatus = "";
    DateTime _lastRecordedUtc;
    OperationalStatusLogPolicy? _chat;

    /// <summary>One line, at most 240 characters.</summary>
    public static string Normalize(string? status)
    {
        var text = Regex.Replace(status ?? "", @"\s+", " ").Trim();
        return text.Length <= 240 ? text : text[..240];
    }

    /// <summary>The chat line's check, with its own state, so a status the chat showed still reaches the log.</summary>
    public bool ShouldLog(string? status, DateTimeOffset now) => (_chat ??= new()).ShouldRecord(status, now.UtcDateTime);

    public bool ShouldRecord(string? status, DateTime utcNow)
    {
        var normalized = Normalize(status);
        if (normalized.Length == 0) return false;
        if (normalized == _lastStatus && utcNow - _lastRecordedUtc < RepeatInterval) return false;
        _lastStatus = normalized;
        _lastRecordedUtc = utcNow;
        return true;
    }
}
