/*
 * Builds a session key from a weekend-info object whose properties are read by reflection; a
 * missing property or null source counts as blank. A SubSessionID, or failing that a SessionID,
 * that is neither blank nor 0 gives iracing|id|track|number, and otherwise the key is
 * legacy|track|number. For example, SubSessionID 0 and SessionID 555 with track key T and session
 * 2 give iracing|555|T|2.
 */
using System.Reflection;

namespace DalraTor;

public static class IncidentSessionIdentity
{
    public static string Build(
        object? weekendInfo,
        string trackMapKey,
        int sessionNumber)
    {
        string subSessionId = ReadValue(weekendInfo, "SubSessionID");
        if (string.IsNullOrWhiteSpace(subSessionId) || subSessionId == "0")
            subSessionId = ReadValue(weekendInfo, "SessionID");
        if (!string.IsNullOrWhiteSpace(subSessionId) && subSessionId != "0")
            return $"iracing|{subSessionId}|{trackMapKey}|{sessionNumber}";
        return $"legacy|{trackMapKey}|{sessionNumber}";
    }

    private static string ReadValue(object? source, string propertyName)
    {
        if (source is null)
            return "";
        object? value = source.GetType().GetProperty(
                propertyName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase)
            ?.GetValue(source);
        return value?.ToString()?.Trim() ?? "";
    }
}
