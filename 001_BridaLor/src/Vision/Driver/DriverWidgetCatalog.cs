/*
 * Lists the widget kinds that form the driver group, gives each a display name in English or
 * German, and parses speed-limit text into km/h.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace BridaLor.Vision.Driver;
public static class DriverWidgetCatalog
{
    /// <summary>
    /// IsDriverWidget checks membership in this list; kinds missing from the Name switch fall back
    /// to the enum name.
    /// </summary>
    public static readonly VisionWidgetKind[] Kinds =
        [VisionWidgetKind.VisualSpotter, VisionWidgetKind.PitHelper, VisionWidgetKind.DriverInputs, VisionWidgetKind.TrafficAlert,
         VisionWidgetKind.DriverDashboard, VisionWidgetKind.LapHistory, VisionWidgetKind.PaceChart, VisionWidgetKind.DeltaTrace];
    public static bool IsDriverWidget(VisionWidgetKind kind) => Array.IndexOf(Kinds, kind) >= 0;

    public static string Name(VisionWidgetKind kind, bool en) => kind switch
    {
        VisionWidgetKind.VisualSpotter => en ? "Visual spotter" : "Visueller Spotter",
        VisionWidgetKind.PitHelper => en ? "Pit helper" : "Boxenhelfer",
        VisionWidgetKind.DriverInputs => en ? "Driver inputs" : "Fahrer-Inputs",
        VisionWidgetKind.TrafficAlert => en ? "Multiclass traffic" : "Multiclass-Verkehr",
        VisionWidgetKind.DriverDashboard => en ? "Driver dashboard" : "Fahrer-Dashboard",
        VisionWidgetKind.LapHistory => en ? "Lap history" : "Rundenprotokoll",
        VisionWidgetKind.PaceChart => en ? "Pace & consistency" : "Pace & Konstanz",
        VisionWidgetKind.DeltaTrace => en ? "Delta trace" : "Delta-Verlauf",
        _ => kind.ToString()
    };

    public static double? ParseSpeedLimit(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Accepts one number with a kph, km/h or mph unit, in any case and with surrounding
        // spaces, read with invariant culture.
        var match = Regex.Match(value, @"^\s*(\d+(?:\.\d+)?)\s*(kph|km/h|mph)\s*$", RegexOptions.IgnoreCase);
        if (!match.Success || !double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) return null;
        // Miles are converted, so "50 mph" gives about 80.47.
        if (match.Groups[2].Value.Equals("mph", StringComparison.OrdinalIgnoreCase)) number *= 1.609344;
        // Results outside 0 to 200 exclusive are rejected as null.
        return number is > 0 and < 200 ? number : null;
    }
}
