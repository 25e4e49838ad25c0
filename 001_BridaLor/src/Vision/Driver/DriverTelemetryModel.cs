/*
 * Turns a stream of telemetry frames into driver-widget data. Observe, under one lock, keeps the
 * latest frame and session, a rolling window of pedal and steering inputs, the distance/time trace
 * of the lap in progress, and a lap history with best and last reference traces. A completed lap
 * is first held as pending. It is written to history a second later, or when the next lap
 * completes, so the reported last-lap time can be checked against the trace-based estimate.
 * Capture and CaptureForRender copy this state for readers, and the static helpers derive spotter,
 * pit, traffic, delta and average figures from such a snapshot.
 */
using BridaLor.Vision.Telemetry;

namespace BridaLor.Vision.Driver;

public sealed class DriverTelemetryModel
{
    /// <summary>
    /// _gate guards every field below; Observe, Capture and CaptureForRender all take it, and Reset
    /// and FinalizePending run only inside Observe.
    /// </summary>
    private readonly object _gate = new();
    private readonly Queue<DriverInputPoint> _inputs = [];
    private readonly List<DriverLap> _laps = [];
    private readonly List<LapTracePoint> _trace = [];
    /// <summary>
    /// _best and _last are full-lap traces that end at distance 1; _bestSeconds starts at MaxValue
    /// so the first qualifying lap becomes best.
    /// </summary>
    private LapTracePoint[] _best = [];
    private LapTracePoint[] _last = [];
    private double _bestSeconds = double.MaxValue;
    private VisionTelemetryFrame _frame = VisionTelemetryFrame.Disconnected;
    private VisionSessionSnapshot _session = VisionSessionSnapshot.Empty;
    private string? _identity;
    private double _lastTime = -1;
    /// <summary>
    /// _completed stays -1 until the first frame after a reset sets the lap baseline; _incidents
    /// and _startFuel are per-lap baselines taken then and at each lap boundary.
    /// </summary>
    private int _completed = -1, _incidents;
    private double _startFuel;
    /// <summary>
    /// _fullLap says the current lap was seen from its start, _dirty says something spoiled it, and
    /// _reason is the text stored on the lap.
    /// </summary>
    private bool _fullLap, _dirty;
    private string _reason = "partial";
    /// <summary>
    /// _revision rises whenever history changes or is reset, and CaptureForRender uses it to decide
    /// when to rebuild its cache.
    /// </summary>
    private long _revision;
    private PendingLap? _pending;
    /// <summary>
    /// Cached history arrays for rendering, rebuilt only when _renderHistoryRevision lags
    /// _revision.
    /// </summary>
    private long _renderHistoryRevision = -1;
    private DriverLap[] _renderLaps = [];
    private LapTracePoint[] _renderBest = [], _renderLast = [];

    public void Observe(VisionTelemetryFrame frame, VisionSessionSnapshot session) { lock (_gate) {
        // The per-car arrays are copied so the stored frame shares no arrays with the caller.
        _frame = frame with { CarLapDistancePercent = frame.CarLapDistancePercent?.ToArray(), OnPitRoad = frame.OnPitRoad?.ToArray(), CarTrackSurface = frame.CarTrackSurface?.ToArray() };
        _session = session;
        // A frame without the local driver on track marks the lap partial, but the frame and
        // session above are still stored.
        if (!frame.IsConnected || frame.IsReplay || frame.LocalIsInCar == false || !frame.PlayerIsOnTrack)
        { _fullLap = false; _dirty = true; _reason = "partial"; return; }
        if (!double.IsFinite(frame.SessionTime)) return;
        // A change of session, track, session number or player car, time going back more than half
        // a second, or a lower lap count clears all state.
        var identity = $"{session.SessionIdentity}|{session.TrackCacheKey}|{frame.SessionNumber}|{frame.PlayerCarIdx}";
        if (_identity != identity || (_lastTime >= 0 && frame.SessionTime < _lastTime - .5) || (_completed >= 0 && frame.LapCompleted < _completed)) Reset(identity);
        // Repeated or older timestamps are skipped, so dt is 0 on the first frame after a reset
        // and positive afterwards.
        if (frame.SessionTime <= _lastTime) return;
        double dt = _lastTime < 0 ? 0 : frame.SessionTime - _lastTime;
        // More than 2 seconds between frames means samples are missing, so the lap can no longer
        // be proven.
        if (dt > 2) { _dirty = true; _reason = "gap"; }
        // Inputs are capped at 2400 samples and at the last 31 seconds of session time, whichever
        // leaves fewer.
        _inputs.Enqueue(new(frame.SessionTime, Unit(frame.ThrottleInput), Unit(frame.BrakeInput), Finite(frame.SteeringWheelRadians), Unit(frame.ClutchInput), frame.WheelSlipActive, frame.AbsActive));
        while (_inputs.Count > 2400) _inputs.Dequeue();
        while (_inputs.Count > 0 && _inputs.Peek().Time < frame.SessionTime - 31) _inputs.Dequeue();
        // On the first frame after a reset, the lap counts as full only if it is seen under 1.5%
        // into the lap and under 2 seconds of lap time.
        if (_completed < 0) { _completed = frame.LapCompleted; _incidents = frame.PlayerIncidentCount; _startFuel = frame.FuelLevel;
            _fullLap = frame.LapDistancePercent >= 0 && frame.LapDistancePercent < .015f && frame.CurrentLapTime is >= 0 and < 2;
            _dirty = !_fullLap; }
        // On a lap boundary, any still-pending lap is written first; a jump of more than one lap
        // makes the new lap invalid with reason gap.
        if (frame.LapCompleted > _completed) { FinalizePending(frame, true);
            bool valid = frame.LapCompleted == _completed + 1;
            // The estimate is the last trace time plus the frame step, minus the time already run
            // on the new lap: trace ending at 88.9, dt 0.1 and current 0.05 gives 88.95.
            double estimate = (_trace.Count == 0 ? 0 : _trace[^1].Time + dt - Math.Max(0, frame.CurrentLapTime));
            double fuel = _startFuel - frame.FuelLevel;
            // A lap is proven only when it was seen in full, with no gap, pit road or new
            // incident.
            bool provenValid = valid && _fullLap && !_dirty && !frame.PlayerOnPitRoad && frame.PlayerIncidentCount <= _incidents;
            // Fuel used is kept only in the 0 to 200 range; a rise in fuel level gives a negative
            // figure and so null.
            _pending = new(frame.LapCompleted, frame.SessionTime, provenValid, provenValid ? "" : valid ? _reason : "gap", fuel is >= 0 and < 200 ? fuel : null, estimate, _trace.ToArray());
            _completed = frame.LapCompleted; _trace.Clear(); _trace.Add(new(0, 0)); _startFuel = frame.FuelLevel; _incidents = frame.PlayerIncidentCount;
            // The new lap starts full only if the boundary was crossed without a gap and the car
            // is under 3% into it; the trace restarts at (0, 0).
            _fullLap = valid && frame.LapDistancePercent < .03f && dt <= 2; _dirty = !_fullLap; _reason = _fullLap ? "" : "partial"; }
        // Pit road or a track location other than 3 spoils the lap in progress.
        if (frame.PlayerOnPitRoad || frame.PlayerTrackLocation != 3) { _dirty = true; _reason = frame.PlayerOnPitRoad ? "pit" : "invalid"; }
        if (frame.PlayerIncidentCount > _incidents) { _dirty = true; _reason = "invalid"; }
        // A point is added only with valid distance and time, time not going backwards and
        // distance advancing by more than 0.001; distance under 0.003 with over 5 seconds run is
        // rejected.
        if (float.IsFinite(frame.CurrentLapTime) && frame.CurrentLapTime >= 0 && frame.LapDistancePercent is >= 0 and <= 1 &&
            !(frame.LapDistancePercent < .003 && frame.CurrentLapTime > 5) && (_trace.Count == 0 || frame.CurrentLapTime >= _trace[^1].Time) &&
            (_trace.Count == 0 || frame.LapDistancePercent > _trace[^1].Distance + .001)) _trace.Add(new(frame.LapDistancePercent, frame.CurrentLapTime));
        // Writes the pending lap once at least one second of session time has passed since its
        // boundary.
        FinalizePending(frame, false);
        _lastTime = frame.SessionTime; } }

    private void Reset(string identity)
    {
        // Reset also bumps _revision so the render cache is refreshed.
        _identity = identity; _inputs.Clear(); _laps.Clear(); _trace.Clear(); _last = _best = []; _lastTime = -1; _completed = -1;
        _fullLap = false; _dirty = true; _reason = "partial"; _bestSeconds = double.MaxValue; _pending = null; _revision++;
    }

    public static bool? EstimateWheelSlip(float? speed, float? throttle, float? lf, float? rf, float? lr, float? rr)
    {
        // Needs all six values finite, else null.
        if (speed is not { } v || !float.IsFinite(v) || throttle is not { } th || !float.IsFinite(th) || lf is not { } flf || !float.IsFinite(flf) || rf is not { } frf || !float.IsFinite(frf) || lr is not { } rl || !float.IsFinite(rl) || rr is not { } rlr || !float.IsFinite(rlr)) return null;
        // Speed of 4 or less, or throttle of 0.12 or less, is reported as no slip.
        if (v <= 4 || th <= .12f) return false;
        double wheel = (Math.Abs(flf) + Math.Abs(frf) + Math.Abs(rl) + Math.Abs(rlr)) / 4;
        // Slip is a mean wheel speed more than 8% off the car speed, e.g. speed 30 with wheels
        // averaging 33 is 10%, true; a mean under 0.1 gives null.
        return wheel < .1 ? null : Math.Abs(wheel - v) / v > .08;
    }

    private void FinalizePending(VisionTelemetryFrame frame, bool force)
    {
        var p = _pending;
        if (p == null || (!force && frame.SessionTime - p.At < 1)) return;
        double reported = At(frame.LastLapTime, frame.PlayerCarIdx).GetValueOrDefault();
        // The reported time is used when it is between 5 and 7200 s and either the estimate is 5
        // or less or the two agree within 0.35 s; otherwise the estimate is used and the lap
        // marked estimated, e.g. reported 90.1 against 90.3 keeps 90.1, while a missing report (0)
        // uses the estimate.
        bool estimated = !(reported is > 5 and < 7200 && (p.Estimate <= 5 || Math.Abs(reported - p.Estimate) < .35));
        double official = estimated ? p.Estimate : reported;
        // History keeps at most 10000 laps, dropping the oldest.
        if (double.IsFinite(official) && official > 5 && official < 7200) { _laps.Add(new(p.Number, official, p.Valid, p.Reason, p.Fuel, estimated)); if (_laps.Count > 10000) _laps.RemoveAt(0);
            // Only a proven, non-estimated lap with more than 10 trace points reaching past 95%
            // becomes the last reference, closed with a point at distance 1 and the official time;
            // it becomes best when faster.
            if (p.Valid && !estimated && p.Trace.Length > 10 && p.Trace[^1].Distance > .95) { _last = p.Trace.Append(new(1, official)).ToArray(); if (official < _bestSeconds) { _bestSeconds = official; _best = _last.ToArray(); } } _revision++; }
        // Pending is cleared even when the time was rejected, so such a lap never enters history.
        _pending = null;
    }

    /// <summary>
    /// Every collection is copied so callers can read the snapshot without the lock.
    /// </summary>
    public DriverWidgetSnapshot Capture() { lock (_gate) return new(_frame, _session, _inputs.ToArray(), _laps.ToArray(), _trace.ToArray(), _best.ToArray(), _last.ToArray(), _revision); }
    /// <summary>
    /// History arrays are reused between revisions and shared across calls, so callers must not
    /// change them; unneeded inputs and traces come back empty.
    /// </summary>
    internal DriverWidgetSnapshot CaptureForRender(bool includeInputs, bool includeTrace) { lock (_gate) { if (_renderHistoryRevision != _revision) { _renderLaps = _laps.ToArray(); _renderBest = _best.ToArray(); _renderLast = _last.ToArray(); _renderHistoryRevision = _revision; } return new(_frame, _session, includeInputs ? _inputs.ToArray() : [], _renderLaps, includeTrace ? _trace.ToArray() : [], includeTrace ? _renderBest : [], includeTrace ? _renderLast : [], _revision); } }

    /// <summary>
    /// Maps the CarLeftRight code to counts of cars on the left and right; codes outside 1 to 6, or
    /// no local car, give an invalid result.
    /// </summary>
    public static (bool Valid, int Left, int Right) Spotter(DriverWidgetSnapshot data) => data.HasLocalCar
        ? data.Frame.CarLeftRight switch { 1 => (true, 0, 0), 2 => (true, 1, 0), 3 => (true, 0, 1), 4 => (true, 1, 1), 5 => (true, 2, 0), 6 => (true, 0, 2), _ => (false, 0, 0) }
        : (false, 0, 0);

    public static PitGuide Pit(DriverWidgetSnapshot data)
    {
        var f = data.Frame; var s = data.Session; double? dist = null;
        if (data.HasLocalCar && f.PlayerOnPitRoad && s.TrackLengthMeters > 0 && s.PlayerPitTrackDistancePercent is >= 0 and <= 1 && f.LapDistancePercent is >= 0 and <= 1)
        { var delta = s.PlayerPitTrackDistancePercent - f.LapDistancePercent; if (delta > .5) delta--; if (delta < -.5) delta++; dist = delta * s.TrackLengthMeters; }
        // Speed is converted from m/s to km/h and floored at 0.
        return new(Math.Max(0, f.SpeedMetersPerSecond * 3.6), s.PitSpeedLimitKph, f.PitLimiter, dist, f.PlayerOnPitRoad);
    }

    public static TrafficCar[] Traffic(DriverWidgetSnapshot data, double threshold, bool fasterClassesOnly)
    {
        var f = data.Frame; var s = data.Session;
        // Without a local car on track, progress data or a known player entry, there is no
        // traffic.
        if (!data.HasLocalCar || f.PlayerOnPitRoad || f.CarLapDistancePercent is not { } progress || !s.Drivers.TryGetValue(f.PlayerCarIdx, out var me) || f.LapDistancePercent is < 0 or > 1) return [];
        double mine = ClassPace(s, me.CarClassId);
        var cars = new List<TrafficCar>();
        foreach (var d in s.Drivers.Values)
        {
            // Skips the player, pace cars, spectators, cars on pit road, cars whose surface code
            // is not 3, and cars with missing or out-of-range progress.
            if (d.CarIdx == f.PlayerCarIdx || d.IsPaceCar || d.IsSpectator || d.CarIdx < 0 || d.CarIdx >= progress.Length || progress[d.CarIdx] is < 0 or > 1 || !float.IsFinite(progress[d.CarIdx]) || f.OnPitRoad is { } pit && d.CarIdx < pit.Length && pit[d.CarIdx] || f.CarTrackSurface is { } surface && d.CarIdx < surface.Length && surface[d.CarIdx] is not 3) continue;
            // With fasterClassesOnly, only other classes whose pace is more than 1% quicker than
            // the player's class are kept.
            double pace = ClassPace(s, d.CarClassId); if (fasterClassesOnly && !(d.CarClassId != me.CarClassId && mine > 0 && pace > 0 && pace < mine * .99)) continue;
            if (pace <= 0) pace = d.EstimatedLapTimeSeconds; if (pace <= 0 || !double.IsFinite(pace)) continue;
            // ahead is how far the player leads the other car as a lap fraction: player 0.10 and
            // car 0.95 give 0.15, an 18 s gap at 120 s pace.
            double ahead = (f.LapDistancePercent - progress[d.CarIdx] + 1) % 1, gap = ahead * pace;
            if (ahead <= .5 && gap <= Math.Clamp(threshold, 2, 30)) cars.Add(new(d.DisplayName, d.CarNumber, d.CarClassName, d.CarClassColor, gap));
        }
        // Returns at most three cars, nearest first.
        return cars.OrderBy(c => c.GapSeconds).Take(3).ToArray();
    }

    /// <summary>
    /// Class pace is the fastest finite estimated lap over 5 s among real drivers in the class, or
    /// 0 when there is none.
    /// </summary>
    private static double ClassPace(VisionSessionSnapshot s, int id) => s.Drivers.Values.Where(d => d.CarClassId == id && !d.IsPaceCar && !d.IsSpectator && double.IsFinite(d.EstimatedLapTimeSeconds) && d.EstimatedLapTimeSeconds > 5).Select(d => d.EstimatedLapTimeSeconds).DefaultIfEmpty(0).Min();
    /// <summary>
    /// Needs a trace sorted by distance; binary search finds the bracketing points and time is
    /// interpolated linearly, e.g. (0.5, 40) and (0.6, 48) at 0.55 give 44, with null out of range
    /// or for a zero-width span.
    /// </summary>
    public static double? ReferenceTime(LapTracePoint[] trace, double distance) { if (!double.IsFinite(distance) || trace.Length < 2 || distance < trace[0].Distance || distance > trace[^1].Distance) return null; int lo = 0, hi = trace.Length - 1; while (hi - lo > 1) { int m = (hi + lo) / 2; if (trace[m].Distance <= distance) lo = m; else hi = m; } var space = trace[hi].Distance - trace[lo].Distance; return space <= 0 ? null : trace[lo].Time + (trace[hi].Time - trace[lo].Time) * (distance - trace[lo].Distance) / space; }
    /// <summary>
    /// Averages the last 3 to 10 proven, non-estimated laps; with none, the lone null default makes
    /// the result null.
    /// </summary>
    public static double? Average(DriverLap[] laps, int count) => laps.Where(l => l.Valid && !l.Estimated).TakeLast(Math.Clamp(count, 3, 10)).Select(l => (double?)l.Seconds).DefaultIfEmpty().Average();
    private static float? Finite(float? v) => v is { } x && float.IsFinite(x) ? x : null;
    /// <summary>
    /// Clamps a finite input to 0..1, mapping null or non-finite to null.
    /// </summary>
    private static float? Unit(float? v) => Finite(v) is { } x ? Math.Clamp(x, 0, 1) : null;
    private static float? At(float[]? values, int index) => values is null || index < 0 || index >= values.Length ? null : Finite(values[index]);

    /// <summary>
    /// Holds a finished lap until its time is settled: At is the session time of the boundary and
    /// Estimate the trace-based time.
    /// </summary>
    private sealed record PendingLap(int Number, double At, bool Valid, string Reason, double? Fuel, double Estimate, LapTracePoint[] Trace);
}
