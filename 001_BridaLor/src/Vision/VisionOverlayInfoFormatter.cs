using System.Globalization;

namespace BridaLor.Vision;

/// <summary>
/// Writes the header and footer info line of an overlay: the chosen fields, in the user's order,
/// each with its label or, when chosen, an icon.
/// </summary>
public static class VisionOverlayInfoFormatter
{
    private static readonly VisionInfoFields[] DefaultOrder =
    [
        VisionInfoFields.StrengthOfField, VisionInfoFields.Clock, VisionInfoFields.TrackTemperature, VisionInfoFields.AirTemperature,
        VisionInfoFields.SessionType, VisionInfoFields.SessionTime, VisionInfoFields.LapCount, VisionInfoFields.Participants
    ];

    public static string Format(VisionInfoFields? fields, VisionInfoFields? iconFields, string order, VisionSessionInfo? info, IEnumerable<int> iRatings)
    {
        var chosen = fields ?? VisionInfoFields.None;
        if (chosen == VisionInfoFields.None || info is null)
        {
            return string.Empty;
        }

        var icons = iconFields ?? VisionInfoFields.None;
        var parts = new List<string>();
        foreach (var field in GetOrderedFields(order).Where(field => chosen.HasFlag(field)))
        {
            string? value = field switch
            {
                VisionInfoFields.StrengthOfField => StrengthOfField(iRatings) is { } sof and > 0 ? (sof / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + "k" : null,
                VisionInfoFields.Clock => info.Clock == DateTime.MinValue ? null : info.Clock.ToString("HH:mm", CultureInfo.InvariantCulture),
                VisionInfoFields.TrackTemperature => $"{info.TrackTemperatureCelsius.ToString("0", CultureInfo.InvariantCulture)}°C",
                VisionInfoFields.AirTemperature => $"{info.AirTemperatureCelsius.ToString("0", CultureInfo.InvariantCulture)}°C",
                VisionInfoFields.SessionType => string.IsNullOrWhiteSpace(info.SessionType) ? null : info.SessionType,
                VisionInfoFields.SessionTime => info.SessionTimeRemainingSeconds is > 0 and < 604800 ? TimeSpan.FromSeconds(info.SessionTimeRemainingSeconds).ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture) : null,
                VisionInfoFields.LapCount => info.Lap <= 0 ? null : info.LapsRemaining is > 0 and < 32767 ? $"{info.Lap}/{info.Lap + info.LapsRemaining - 1}" : info.Lap.ToString(CultureInfo.InvariantCulture),
                VisionInfoFields.Participants => info.Participants > 0 ? info.Participants.ToString(CultureInfo.InvariantCulture) : null,
                _ => null
            };
            if (value is not null)
            {
                parts.Add((icons.HasFlag(field) ? Icon(field) : Label(field)) + " " + value);
            }
        }

        return string.Join(" · ", parts);
    }

    /// <summary>
    /// The fields in the saved order; unknown names are skipped and fields missing from it follow
    /// in the default order.
    /// </summary>
    public static IReadOnlyList<VisionInfoFields> GetOrderedFields(string order)
    {
        var ordered = (order ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(name => Enum.TryParse<VisionInfoFields>(name, out var field) ? field : VisionInfoFields.None)
            .Where(field => field != VisionInfoFields.None && DefaultOrder.Contains(field))
            .Distinct()
            .ToList();
        ordered.AddRange(DefaultOrder.Where(field => !ordered.Contains(field)));
        return ordered;
    }

    /// <summary>The usual strength-of-field: an exponential mean of the field's iRatings.</summary>
    public static int StrengthOfField(IEnumerable<int> iRatings)
    {
        double br = 1600 / Math.Log(2);
        var ratings = iRatings.Where(rating => rating > 0).ToList();
        return ratings.Count == 0 ? 0 : (int)Math.Round(br * Math.Log(ratings.Count / ratings.Sum(rating => Math.Exp(-rating / br))));
    }

    private static string Label(VisionInfoFields field) => field switch
    {
        VisionInfoFields.StrengthOfField => "SOF",
        VisionInfoFields.Clock => Services.LocalizationService.CurrentLanguage == "en" ? "Time" : "Uhr",
        VisionInfoFields.TrackTemperature => Services.LocalizationService.CurrentLanguage == "en" ? "Track" : "Strecke",
        VisionInfoFields.AirTemperature => Services.LocalizationService.CurrentLanguage == "en" ? "Air" : "Luft",
        VisionInfoFields.SessionType => "Session",
        VisionInfoFields.SessionTime => Services.LocalizationService.CurrentLanguage == "en" ? "Left" : "Rest",
        VisionInfoFields.LapCount => Services.LocalizationService.CurrentLanguage == "en" ? "Lap" : "Runde",
        _ => Services.LocalizationService.CurrentLanguage == "en" ? "Cars" : "Fahrer"
    };

    private static string Icon(VisionInfoFields field) => field switch
    {
        VisionInfoFields.StrengthOfField => "★",
        VisionInfoFields.Clock => "🕒",
        VisionInfoFields.TrackTemperature => "🛣",
        VisionInfoFields.AirTemperature => "🌡",
        VisionInfoFields.SessionType => "🏁",
        VisionInfoFields.SessionTime => "⏱",
        VisionInfoFields.LapCount => "↻",
        _ => "👥"
    };
}

/// <summary>Order and visibility of the metric rows (fuel, weather), kept as comma lists.</summary>
public static class VisionMetricLayout
{
    public static IReadOnlyList<string> GetOrderedKeys(string order, string[] keys)
    {
        var ordered = (order ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(key => keys.Contains(key))
            .Distinct()
            .ToList();
        ordered.AddRange(keys.Where(key => !ordered.Contains(key)));
        return ordered;
    }

    public static bool Contains(string csv, string key)
        => (csv ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Contains(key, StringComparer.OrdinalIgnoreCase);
}

public sealed record VisionMetricDisplayItem(string Label, string Value);

public static class VisionSessionHeading
{
    /// <summary>The session's name as the overlays' heading, e.g. "RACE"; a hint while not connected.</summary>
    public static string Format(string sessionType, bool isConnected)
    {
        bool english = Services.LocalizationService.CurrentLanguage == "en";
        if (!isConnected) return english ? "NOT CONNECTED" : "NICHT VERBUNDEN";
        return string.IsNullOrWhiteSpace(sessionType) ? "SESSION" : sessionType.Trim().ToUpperInvariant();
    }
}

/// <summary>Which colour of the design the colour picker on the Vision page edits.</summary>
public enum DesignColorTarget
{
    Accent,
    Text,
    MutedText,
    Background,
    HeaderBackground,
    FooterBackground,
    Positive,
    Negative
}
