/*
 * Builds a moving fake driver snapshot from one number, t, so the preview animates while t rises.
 * It uses three drivers in a race, lap position and pedal and steering inputs derived from t, a
 * short lap history, and linear best and last traces. Every call builds everything afresh and
 * reads nothing from the simulator.
 */
using BridaLor.Vision.Telemetry;

namespace BridaLor.Vision.Driver;

/// <summary>
/// A made-up but moving driver snapshot for the Vision page's preview of the driver widgets, at
/// session time t in seconds: a 90 s lap, pedal and steering waves, a car alongside now and then.
/// </summary>
public static class DriverWidgetExamples
{
    private const double LapSeconds = 90;

    public static DriverWidgetSnapshot Create(double t)
    {
        // Example: t = 100 gives lapTime 10 and distance about 0.111.
        double lapTime = t % LapSeconds;
        float distance = (float)(lapTime / LapSeconds);
        var drivers = new Dictionary<int, VisionDriverInfo>
        {
            [0] = Driver(0, "M. Beispiel", "7", 1, "GT3", 0xFF3D2E, 89.5),
            [1] = Driver(1, "A. Vorne", "12", 1, "GT3", 0xFF3D2E, 89.8),
            [2] = Driver(2, "P. Schnell", "3", 2, "LMP2", 0x4DA3FF, 82.0)
        };
        var session = VisionSessionSnapshot.Empty with { PlayerCarIdx = 0, Drivers = drivers, IsRaceSession = true, PlayerPitTrackDistancePercent = 0.08, SessionType = "Race" };
        session = session with { TrackLengthMeters = 4800, PitSpeedLimitKph = 60 };
        // The second car runs 2% of a lap ahead and the third 1.5% behind. CarLeftRight becomes 2
        // in one of every three 6-second windows.
        var frame = VisionTelemetryFrame.Disconnected with
        {
            IsConnected = true, PlayerCarIdx = 0, CameraCarIdx = 0, SessionTime = t, PlayerIsOnTrack = true, PlayerTrackLocation = 3,
            CarLapDistancePercent = [distance, (distance + 0.02f) % 1, (distance + 0.985f) % 1], CarLap = [5, 5, 5],
            CarLeftRight = (int)(t / 6) % 3 == 1 ? 2 : 1, CurrentLapTime = (float)lapTime, LapDistancePercent = distance,
            LapCompleted = 4, Lap = 5, SpeedMetersPerSecond = 45, FuelLevel = 42, TimestampUtc = DateTime.UtcNow
        };
        frame.LocalIsInCar = true;
        frame.PitLimiter = false;
        // 300 samples 0.1 s apart cover the 30 s before t. The brake is phase-shifted by π from
        // the throttle, so the two pedals alternate.
        var inputs = Enumerable.Range(0, 300)
            .Select(i => t - 30 + i * 0.1)
            .Select(time => new DriverInputPoint(time, Wave(time, 0), Wave(time, Math.PI), (float)(Math.Sin(time / 2) * 0.6), 0f, false, false))
            .ToArray();
        // Lap 3 at 89.87 s matches the best trace below, and lap 4 at 90.40 s matches the last
        // trace.
        DriverLap[] laps = [new(1, 91.42, false, "partial", 2.6, false), new(2, 90.12, true, "", 2.5, false), new(3, 89.87, true, "", 2.5, false), new(4, 90.40, true, "", 2.5, false)];
        LapTracePoint[] best = Trace(89.87), last = Trace(90.40);
        // The current lap follows the best trace up to the present distance, stretched by up to
        // ±0.4% on a slow sine, so the delta drifts around zero.
        var current = best.Where(point => point.Distance <= distance).Select(point => point with { Time = point.Time * (1 + 0.004 * Math.Sin(t / 9)) }).ToArray();
        // The final argument is the number of whole 90 s laps elapsed at t.
        return new DriverWidgetSnapshot(frame, session, inputs, laps, current, best, last, (long)(t / LapSeconds));
    }

    /// <summary>
    /// A sine amplified by 1.2 and clamped to 0..1, so the pedal rests at 0 or 1 for part of each
    /// cycle.
    /// </summary>
    private static float Wave(double time, double phase) => (float)Math.Clamp(Math.Sin(time / 1.5 + phase) * 1.2, 0, 1);

    /// <summary>
    /// Returns 101 points from distance 0 to 1, with time rising linearly to the given lap time.
    /// </summary>
    private static LapTracePoint[] Trace(double seconds) => Enumerable.Range(0, 101).Select(i => new LapTracePoint(i / 100.0, seconds * i / 100.0)).ToArray();

    private static VisionDriverInfo Driver(int carIdx, string name, string number, int classId, string className, int color, double pace)
        => new(carIdx, name, number, classId, className, color, 2500, "A 3.5", "0x0153db", carIdx + 1, carIdx + 1, false, false, pace, pace, pace + 0.5, name, "Germany", "Example GT", string.Empty);
}
