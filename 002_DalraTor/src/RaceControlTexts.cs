using System.Text.Json;
using BridaLor.Services;
using Calnevo.Localization;

namespace DalraTor;

/// <summary>Fixed German texts of the race-control workspace.</summary>
public static class RaceControlTexts
{
    public const string SceneRace = "Rennen";
    public const string RoomPrefix = "Raum";
    public const string RoomResumeUnavailable = "Raum konnte nicht wiederaufgenommen werden";
    public const string WorkspaceOpenError = "Der Arbeitsbereich konnte nicht vollständig geöffnet werden:";

    public static string Translate(string text) => ModuleLanguage.Text(text);
}

/// <summary>
/// Maps a text shown in English back to the German text the module stores (decisions, statuses),
/// using the module's English table. German or unknown text comes back trimmed.
/// </summary>
public static class EnglishGermanText
{
    static readonly Lazy<Dictionary<string, string>> German = new(() =>
    {
        using var stream = typeof(EnglishGermanText).Assembly.GetManifestResourceStream("Calnevo.ModuleEnglish.json");
        var english = stream is null ? [] : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? [];
        var german = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in english) german.TryAdd(pair.Value, pair.Key);
        return german;
    });

    public static string NormalizeVisibleText(string? text)
    {
        var value = text?.Trim() ?? "";
        return German.Value.TryGetValue(value, out var german) ? german : value;
    }
}

public static class AppIdentity
{
    /// <summary>Two displayed names match when they are equal after trimming, ignoring case.</summary>
    public static bool AreDisplayedNamesMatching(string? first, string? second) =>
        !string.IsNullOrWhiteSpace(first) && string.Equals(first.Trim(), second?.Trim(), StringComparison.OrdinalIgnoreCase);
}

public static class AppLog
{
    public static void Warn(Exception ex) => DebugLogger.Log("WARN " + ex);
}
