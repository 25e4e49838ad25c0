using System.Globalization;
using BridaLor.Vision.Telemetry;

namespace BridaLor.Pitwall;

/// <summary>
/// Counts pit stops of one car: a stop is the car standing still on pit road for a second. Each pit
/// visit counts at most once; the visit ends when the car is off pit road.
/// </summary>
public sealed class PitwallStopCounter
{
    private double _previousPercent = double.NaN, _previousTime;
    private double? _stillSince;
    private bool _counted;

    public int Count { get; private set; }

    /// <summary>True when this frame completes a new stop. Speed, when known (the local car), wins over the position change.</summary>
    public bool Observe(double time, double percent, int surface, bool? pit, double trackLength, float? speed)
    {
        bool valid = double.IsFinite(percent) && percent is >= 0 and <= 1;
        if (pit != true || !valid)
        {
            if (pit == false) _counted = false;
            _stillSince = null; _previousPercent = valid ? percent : double.NaN; _previousTime = time;
            return false;
        }
        double dt = time - _previousTime;
        bool? still = speed is { } s && float.IsFinite(s) ? s < 0.5
            : double.IsFinite(_previousPercent) && dt is > 0 and <= 2.5
                ? (trackLength > 0 ? Math.Abs(percent - _previousPercent) * trackLength / dt < 0.5 : Math.Abs(percent - _previousPercent) < 0.0001)
                : null;
        _previousPercent = percent; _previousTime = time;
        if (still == false) { _stillSince = null; return false; }
        if (still is null) return false;
        _stillSince ??= time;
        if (_counted || time - _stillSince < 1) return false;
        _counted = true; Count++;
        return true;
    }

    /// <summary>After a gap in the data the position change can't be measured; the count stays.</summary>
    public void BreakObservation() { _previousPercent = double.NaN; _stillSince = null; }
}

/// <summary>
/// Sector times of one car from the times it passes the sector starts (lap fractions). A sector
/// counts only when it was driven clean and observed without a gap.
/// </summary>
public sealed class PitwallSectors
{
    private double _previousPercent = double.NaN, _previousTime;
    private double[] _starts = [];
    private double?[] _last = [], _best = [];
    private int _sector = -1;
    private double _sectorStart;
    private bool _sectorClean;

    public IReadOnlyList<double?> Last => _last;
    public IReadOnlyList<double?> Best => _best;

    public void Observe(double time, int lap, double percent, bool clean, double[] starts, double trackLength)
    {
        if (starts is not { Length: > 1 } || !double.IsFinite(percent) || percent is < 0 or > 1 || lap < 0)
        { BreakObservation(); return; }
        if (!starts.SequenceEqual(_starts)) { _starts = [.. starts]; _last = new double?[starts.Length]; _best = new double?[starts.Length]; BreakObservation(); }
        if (double.IsFinite(_previousPercent) && time - _previousTime is > 0 and <= 2.5)
        {
            double from = _previousPercent, to = percent < from - 0.5 ? percent + 1 : percent;
            for (int i = 0; i < _starts.Length * 2; i++)
            {
                double boundary = _starts[i % _starts.Length] + (i >= _starts.Length ? 1 : 0);
                if (boundary <= from || boundary > to) continue;
                double at = _previousTime + (time - _previousTime) * (boundary - from) / (to - from);
                int index = i % _starts.Length;
                if (_sector >= 0 && _sectorClean && (_sector + 1) % _starts.Length == index)
                {
                    double seconds = at - _sectorStart;
                    _last[_sector] = seconds;
                    if (_best[_sector] is not { } best || seconds < best) _best[_sector] = seconds;
                }
                else if (_sector >= 0) _last[_sector] = null;
                _sector = index; _sectorStart = at; _sectorClean = clean;
            }
        }
        _sectorClean &= clean;
        _previousPercent = percent; _previousTime = time;
    }

    public void BreakObservation() { _previousPercent = double.NaN; _sector = -1; }

    /// <summary>The last sector times, "—" where none; a "*" marks the best time of that sector among all cars.</summary>
    public string Present(IEnumerable<PitwallSectors> all)
    {
        if (_last.Length == 0) return "—";
        var others = all.ToArray();
        return string.Join(" · ", _last.Select((seconds, i) => seconds is not { } s ? "—"
            : s.ToString("0.000", CultureInfo.InvariantCulture) + (others.All(o => o._best.Length != _best.Length || o._best[i] is not { } b || s <= b) ? "*" : "")));
    }
}

public static class PitwallLineCrossing
{
    /// <summary>
    /// True when the car passed the start/finish line between two frames: from the last tenth of
    /// the lap into the first tenth (reverse: the other way) within 2.5 s, at no more than 120 m/s
    /// when the track length is known.
    /// </summary>
    public static bool Crossed(double previous, double percent, double seconds, double trackLength, bool reverse)
    {
        if (!double.IsFinite(previous) || !double.IsFinite(percent) || seconds is not (> 0 and <= 2.5)) return false;
        (double from, double to) = reverse ? (percent, previous) : (previous, percent);
        if (from < 0.9 || to > 0.1) return false;
        return trackLength <= 0 || (1 - from + to) * trackLength / seconds <= 120;
    }

    /// <summary>Whether a row flashes: for 3 s after its car crossed the line, for all cars or, in mode "Team", team cars only.</summary>
    public static bool Flash(string mode, bool teamCar, DateTime crossedUtc, DateTime now)
        => crossedUtc != default && now >= crossedUtc && now - crossedUtc < TimeSpan.FromSeconds(3) &&
           (mode == "All" || mode == "Team" && teamCar);
}

public static class PitwallGap
{
    /// <summary>
    /// The time gap in seconds between two cars less than a lap apart (laps = distance in laps):
    /// from the sim's estimated track times where both are known, else the distance times the
    /// chasing car's estimated lap time. NaN when neither is known.
    /// </summary>
    public static double Seconds(VisionTelemetryFrame frame, VisionDriverInfo ahead, VisionDriverInfo car, double laps)
    {
        double lap = PitwallModel.ValidLap(car.EstimatedLapTimeSeconds) ? car.EstimatedLapTimeSeconds : ahead.EstimatedLapTimeSeconds;
        if (!PitwallModel.ValidLap(lap) || !double.IsFinite(laps) || laps < 0) return double.NaN;
        var times = frame.EstimatedTrackTime;
        if (times is not null && (uint)ahead.CarIdx < times.Length && (uint)car.CarIdx < times.Length &&
            float.IsFinite(times[ahead.CarIdx]) && float.IsFinite(times[car.CarIdx]) && times[ahead.CarIdx] > 0 && times[car.CarIdx] > 0)
        {
            double seconds = times[ahead.CarIdx] - times[car.CarIdx];
            if (seconds < 0) seconds += lap;
            if (seconds >= 0 && seconds < lap) return seconds;
        }
        return laps * lap;
    }
}
