/*
 * Turns each driver widget snapshot into a lap delta: the current lap time minus the personal best
 * trace's time at the same lap distance. It also reports whether that delta is falling, comparing
 * against the previous call's delta, which is the only state kept between calls.
 */
using BridaLor.Vision.Driver;

namespace BridaLor.Vision.Delta;

public sealed record DeltaSnapshot(bool IsConnected, bool IsValid, double DeltaSeconds, bool IsImproving, double PersonalBestLapSeconds, double CurrentLapSeconds)
{
    public static DeltaSnapshot Disconnected { get; } = new(false, false, 0, false, 0, 0);
}

/// <summary>
/// Delta of the running lap against the personal best lap's trace at the same lap distance;
/// improving while the delta shrinks.
/// </summary>
public sealed class DeltaCalculator
{
    private double? _previousDelta;

    public DeltaSnapshot Calculate(DriverWidgetSnapshot data)
    {
        var frame = data.Frame;
        if (!frame.IsConnected)
        {
            _previousDelta = null;
            return DeltaSnapshot.Disconnected;
        }

        // The best lap time is the trace's last point; with fewer than two points it reads 0.
        double best = data.BestTrace.Length > 1 ? data.BestTrace[^1].Time : 0;
        double? reference = frame.PlayerOnPitRoad || frame.CurrentLapTime <= 0 ? null : DriverTelemetryModel.ReferenceTime(data.BestTrace, frame.LapDistancePercent);
        if (reference is not { } time)
        {
            _previousDelta = null;
            return new DeltaSnapshot(true, false, 0, false, best, Math.Max(0, frame.CurrentLapTime));
        }

        // A negative delta means the current lap is ahead of the best lap.
        double delta = frame.CurrentLapTime - time;
        // Example: 0.30 s followed by 0.25 s counts as improving. The first valid sample after a
        // reset counts as improving only when it is already negative.
        bool improving = _previousDelta is { } previous ? delta < previous : delta < 0;
        _previousDelta = delta;
        return new DeltaSnapshot(true, true, delta, improving, best, frame.CurrentLapTime);
    }
}
