/*
 * Gathers the values the overlay headers and footers show, taken from one frame and the current
 * session.
 */
using BridaLor.Vision.Telemetry;

namespace BridaLor.Vision;

/// <summary>
/// The session values that the overlays' header and footer info fields show.
/// </summary>
public sealed record VisionSessionInfo(
    string SessionType, DateTime Clock, double TrackTemperatureCelsius, double AirTemperatureCelsius,
    double SessionTimeRemainingSeconds, int Lap, int LapsRemaining, int Participants)
{
    public static VisionSessionInfo Empty { get; } = new(string.Empty, DateTime.MinValue, 0, 0, 0, 0, 0, 0);

    /// <summary>
    /// The clock is local time at creation. Participants exclude the pace car and spectators.
    /// </summary>
    public static VisionSessionInfo Create(VisionTelemetryFrame frame, VisionSessionSnapshot session) => new(
        session.SessionType, DateTime.Now, frame.TrackTemperature, frame.AirTemperature, frame.SessionTimeRemaining,
        frame.Lap, frame.SessionLapsRemaining, session.Drivers.Values.Count(driver => !driver.IsPaceCar && !driver.IsSpectator));
}
