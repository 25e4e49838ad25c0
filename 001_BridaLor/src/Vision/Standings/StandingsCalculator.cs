/*
 * Turns the session roster and each live frame into ordered standings rows. UpdateSession provides
 * the drivers. Calculate then updates the pit tracker, records each car's newest last-lap time,
 * orders the cars, picks a leader per class and builds one entry per car with its gap, average and
 * flags. Lap history persists across calls until the session identity changes, while pit state is
 * cleared on disconnect.
 */
using BridaLor.Vision.Relative;
using BridaLor.Vision.Telemetry;

namespace BridaLor.Vision.Standings;

public sealed record StandingsSnapshot(bool IsConnected, bool IsMulticlass, bool IsTeamRace, IReadOnlyList<StandingsEntry> Entries, IReadOnlyDictionary<int, int> ClassCarCounts)
{
    public static StandingsSnapshot Disconnected { get; } = new(false, false, false, [], new Dictionary<int, int>());
}

/// <summary>
/// One row of the standings. The gap is to the leader of the car's class in multiclass races.
/// </summary>
public sealed record StandingsEntry(
    int CarIdx, int OverallPosition, int ClassPosition, string DriverName, string FullDriverName, string TeamName, string CarNumber,
    int CarClassId, string CarClassName, int CarClassColor, int IRating, int? EstimatedIRatingGain, string License, string LicenseColor,
    string CountryName, string CarModel, bool HasPenalty, bool IsDisqualified, bool IsPlayer, bool IsOnPitRoad, bool IsOutLap,
    double BestLapTimeSeconds, double LastLapTimeSeconds, double AverageLapTimeSeconds, bool HasGap, double GapToLeaderSeconds, int LapsBehind);

/// <summary>
/// Builds the standings from session drivers and live frames: order by live position, gaps to the
/// leader by lap progress in races and by best lap otherwise, and each car's average of its
/// recent laps.
/// </summary>
public sealed class StandingsCalculator
{
    /// <summary>
    /// Updated on every frame, connected or not, so the out-lap detection sees each pit exit.
    /// </summary>
    private readonly VisionPitStatusTracker _pitStatusTracker = new();
    private readonly Dictionary<int, List<double>> _lapTimes = [];
    /// <summary>
    /// The last value recorded per car, so a lap time repeated over many frames is stored once.
    /// </summary>
    private readonly Dictionary<int, float> _lastSeenLapTime = [];
    private VisionSessionSnapshot _session = VisionSessionSnapshot.Empty;

    public void UpdateSession(VisionSessionSnapshot session)
    {
        // A new session identity discards the lap history, so averages never mix sessions.
        if (session.SessionIdentity != _session.SessionIdentity)
        {
            _lapTimes.Clear();
            _lastSeenLapTime.Clear();
        }

        _session = session ?? VisionSessionSnapshot.Empty;
    }

    /// <summary>
    /// Builds the standings and trims them to the widget's rows: the first VisibleRows entries, or
    /// in the focused layout the top cars and the cars just ahead of and behind the player.
    /// </summary>
    public StandingsSnapshot Calculate(VisionTelemetryFrame frame, VisionWidgetSettings widget)
    {
        // Runs before the connection check, so a disconnect also clears the tracker.
        _pitStatusTracker.Update(frame);
        if (!frame.IsConnected)
        {
            return StandingsSnapshot.Disconnected;
        }

        var drivers = _session.Drivers.Values.Where(driver => !driver.IsPaceCar && !driver.IsSpectator).ToList();
        foreach (var driver in drivers)
        {
            // A live LastLapTime value is used whenever the array exists. The session value is
            // used only when the array is missing or too short, and a live value of 0 or less is
            // ignored by RecordLap.
            RecordLap(driver.CarIdx, At(frame.LastLapTime, driver.CarIdx, (float)driver.SessionLastLapTimeSeconds));
        }

        // Gains are keyed by car index; a car missing from the result gets null.
        var gains = VisionIRatingEstimator.Calculate(
            drivers.Select(driver => new VisionIRatingCompetitor(driver.CarIdx, Position(frame, driver), driver.IRating)), _session.IsRaceSession);
        bool multiclass = drivers.Select(driver => driver.CarClassId).Distinct().Count() > 1;
        // Cars without a position come last, in order of their progress.
        var ordered = drivers
            .OrderBy(driver => Position(frame, driver) > 0 ? Position(frame, driver) : int.MaxValue)
            .ThenByDescending(driver => Progress(frame, driver.CarIdx))
            .ThenBy(driver => driver.CarIdx)
            .ToList();
        // Because ordered is already sorted, the first car seen in each class is that class's
        // leader. With a single class, every car shares key 0.
        var leaders = new Dictionary<int, VisionDriverInfo>();
        foreach (var driver in ordered)
        {
            leaders.TryAdd(multiclass ? driver.CarClassId : 0, driver);
        }

        var entries = ordered.Select(driver =>
        {
            var leader = leaders[multiclass ? driver.CarClassId : 0];
            double best = Best(frame, driver);
            (bool hasGap, double gap, int lapsBehind) = _session.IsRaceSession ? RaceGap(frame, driver, leader) : (best > 0 && Best(frame, leader) > 0, best - Best(frame, leader), 0);
            var recent = _lapTimes.GetValueOrDefault(driver.CarIdx);
            // Example: a window of 5 over 90.1, 89.9, 90.3, 90.0, 89.7 and 90.2 averages the last
            // five laps to 90.02 s. A car with no history gets 0.
            double average = recent is { Count: > 0 } ? recent.TakeLast(Math.Max(1, widget.StandingsAverageLapWindow)).Average() : 0;
            int classPosition = At(frame.ClassPosition, driver.CarIdx, 0);
            // The two CarSessionFlags bit masks set HasPenalty and IsDisqualified. A live class
            // position of 0 or less falls back to the session value.
            return new StandingsEntry(
                driver.CarIdx, Position(frame, driver), classPosition > 0 ? classPosition : driver.SessionClassPosition, driver.DisplayName,
                string.IsNullOrWhiteSpace(driver.FullName) ? driver.DisplayName : driver.FullName, driver.TeamName, driver.CarNumber,
                driver.CarClassId, driver.CarClassName, driver.CarClassColor, driver.IRating, gains.TryGetValue(driver.CarIdx, out int gain) ? gain : null,
                driver.License, driver.LicenseColor, driver.CountryName, driver.CarModel,
                (At(frame.CarSessionFlags, driver.CarIdx, 0) & 65536) != 0, (At(frame.CarSessionFlags, driver.CarIdx, 0) & 131072) != 0,
                driver.CarIdx == frame.PlayerCarIdx, At(frame.OnPitRoad, driver.CarIdx, false), _pitStatusTracker.IsOutLap(driver.CarIdx),
                best, Last(frame, driver), average, hasGap, gap, lapsBehind);
        }).ToList();
        // Class counts cover every listed driver, not only the rows kept below.
        var classCounts = drivers.GroupBy(driver => driver.CarClassId).ToDictionary(group => group.Key, group => group.Count());
        int player = entries.FindIndex(entry => entry.IsPlayer);
        // Focused example: top 3, two ahead, two behind, with the player at index 9, keeps indices
        // 0-2 and 7-11. Overlapping rows appear only once, and without a player row only the top
        // cars are shown.
        var shown = !widget.StandingsFocusedLayout ? entries.Take(Math.Max(1, widget.VisibleRows))
            : entries.Where((_, index) => index < widget.StandingsTopCount ||
                (player >= 0 && index >= player - widget.StandingsCarsAhead && index <= player + widget.StandingsCarsBehind));
        return new StandingsSnapshot(true, multiclass, _session.TeamRacing, shown.ToList(), classCounts);
    }

    /// <summary>
    /// Race gap from the difference in laps plus lap distance: a whole lap or more shows as laps
    /// behind, less as seconds at the leader's estimated pace.
    /// </summary>
    private (bool HasGap, double Gap, int LapsBehind) RaceGap(VisionTelemetryFrame frame, VisionDriverInfo driver, VisionDriverInfo leader)
    {
        double car = Progress(frame, driver.CarIdx), first = Progress(frame, leader.CarIdx);
        if (car < 0 || first < 0)
        {
            return (false, 0, 0);
        }

        // A car counts as at most level with its leader; a negative difference is clamped to 0.
        double behind = Math.Max(0, first - car);
        // The pace comes from the leader's estimate, then the car's own, then 90 s.
        double lapTime = leader.EstimatedLapTimeSeconds > 1 ? leader.EstimatedLapTimeSeconds : driver.EstimatedLapTimeSeconds > 1 ? driver.EstimatedLapTimeSeconds : 90;
        // Example: leader 14.2 and car 12.7 give 1.5 laps, so LapsBehind is 1 and Gap is 135 s at
        // a 90 s pace. 12.3 against 11.8 gives 45 s and 0 laps.
        return behind >= 1 ? (true, behind * lapTime, (int)behind) : (true, behind * lapTime, 0);
    }

    private void RecordLap(int carIdx, float lapTime)
    {
        // Skips times that are not finite, zero or below, and times equal to the last one
        // recorded; two consecutive laps with identical times are therefore stored once.
        if (!float.IsFinite(lapTime) || lapTime <= 0 || _lastSeenLapTime.GetValueOrDefault(carIdx) == lapTime)
        {
            return;
        }

        _lastSeenLapTime[carIdx] = lapTime;
        var laps = _lapTimes.TryGetValue(carIdx, out var list) ? list : _lapTimes[carIdx] = [];
        laps.Add(lapTime);
        // Only the newest 20 laps are kept, oldest first.
        if (laps.Count > 20) laps.RemoveAt(0);
    }

    private static int Position(VisionTelemetryFrame frame, VisionDriverInfo driver)
    {
        int live = At(frame.OverallPosition, driver.CarIdx, 0);
        // The live position wins; 0 or less falls back to the session result.
        return live > 0 ? live : driver.SessionPosition;
    }

    private static double Best(VisionTelemetryFrame frame, VisionDriverInfo driver)
    {
        float live = At(frame.BestLapTime, driver.CarIdx, 0f);
        // A live time above 0 wins. Otherwise the session time is used, floored at 0.
        return live > 0 ? live : Math.Max(0, driver.SessionBestLapTimeSeconds);
    }

    private static double Last(VisionTelemetryFrame frame, VisionDriverInfo driver)
    {
        float live = At(frame.LastLapTime, driver.CarIdx, 0f);
        return live > 0 ? live : Math.Max(0, driver.SessionLastLapTimeSeconds);
    }

    /// <summary>Laps started plus distance into the lap, or -1 without a position.</summary>
    private static double Progress(VisionTelemetryFrame frame, int carIdx)
    {
        float distance = At(frame.CarLapDistancePercent, carIdx, -1f);
        int lap = At(frame.CarLap, carIdx, -1);
        // Example: lap 5 at distance 0.25 gives 5.25. The % 1 turns a distance of exactly 1 into
        // 0.
        return lap < 0 || !float.IsFinite(distance) || distance < 0 ? -1 : lap + distance % 1;
    }

    /// <summary>
    /// Returns the fallback for a null array or an out-of-range index.
    /// </summary>
    private static T At<T>(T[]? values, int index, T fallback) => values == null || index < 0 || index >= values.Length ? fallback : values[index];
}
