namespace BridaLor.Pitwall;

public sealed class PitwallIncidentDetector
{
    /// <summary>The session info's track length, e.g. "5.79 km" or "3.60 mi", in metres; 0 if unknown.</summary>
    public static double ParseTrackLength(string? text)
    {
        var parts = (text ?? string.Empty).Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || !double.TryParse(parts[0], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double length) || !(length > 0))
            return 0;
        return (parts.Length > 1 ? parts[1].ToLowerInvariant() : "km") switch
        {
            "km" => length * 1000,
            "mi" => length * 1609.344,
            "m" => length,
            _ => 0
        };
    }
}
