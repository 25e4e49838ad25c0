/*
 * Maps the local player's tire compound to WET, DRY or a dash.
 */
namespace BridaLor.Pitwall; using BridaLor.Vision.Telemetry;

public static class PitwallTires
{
    public static string Local(VisionSessionSnapshot session, VisionTelemetryFrame frame, int car)
        => car == frame.PlayerCarIdx && frame.CarTireCompound is { } cs && car >= 0 && car < cs.Length
           && session.LocalTireCompounds.TryGetValue(cs[car], out string value) ? Label(value) : "—";
    /// <summary>
    /// Null, unknown or other cars' values all yield the dash.
    /// </summary>
    public static string Label(string value) => value?.Trim().ToLowerInvariant() switch
    {
        "wet" or "rain" => "WET",
        "dry" or "slick" or "med" or "soft" or "hard" or "medium" => "DRY",
        _ => "—"
    };
}
