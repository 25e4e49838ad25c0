/*
 * Turns each session snapshot and telemetry frame into per-car display rows, class labels and a
 * newest-first event feed. Update first rejects disconnected, stale or mismatched frames, then
 * resets on a session identity change or a backward live clock. It then walks the drivers class by
 * class in position order, updates each car's History (pit entry and exit, pending lap times,
 * stops, sectors, incidents) and builds the rows. History is kept and events are recorded only for
 * frames that PitwallPlayback does not mark as delayed; delayed frames use a throwaway History.
 * Revision is bumped whenever visible state changes.
 */
using BridaLor.Vision.Telemetry;

namespace BridaLor.Pitwall;

public sealed class PitwallModel
{
    /// <summary>
    /// Keyed by CarIdx; an entry is replaced when the car number at that index changes.
    /// </summary>
    private readonly Dictionary<int, History> _history = [];
    /// <summary>
    /// Newest first, capped at 200 by both Add overloads.
    /// </summary>
    private readonly List<PitwallEvent> _events = [];
    private readonly PitwallIncidentDetector _incidents = new();
    private VisionSessionSnapshot _session = VisionSessionSnapshot.Empty;
    private string _identity = "";
    /// <summary>
    /// Clock of the last accepted frame; -1 means none yet, which disables the backward-clock
    /// reset.
    /// </summary>
    private double _time = -1;
    private double _eventTime;
    /// <summary>
    /// True when the last accepted frame was not delayed; it gates events, lap averages and tire
    /// tracking.
    /// </summary>
    private bool _recordEvents;
    /// <summary>
    /// Flags of the previous accepted frame; null suppresses the flag-change event after a break.
    /// </summary>
    private int? _flags;

    public IReadOnlyList<PitwallRow> Rows { get; private set; } = [];
    public IReadOnlyList<PitwallClass> Classes { get; private set; } = [];
    public IReadOnlyList<PitwallEvent> Events => _events;
    public string Track { get; private set; } = "Keine Sitzung";
    public string Remaining { get; private set; } = "—";
    public string Flags { get; private set; } = "—";
    public string Weather { get; private set; } = "—";
    public bool IsLive { get; private set; }
    public string Status { get; private set; } = "Warte auf iRacing";
    /// <summary>
    /// Timestamp of the last processed frame, so that a re-delivered frame is ignored while live.
    /// </summary>
    private DateTime _stamp;
    /// <summary>
    /// Cleared by a rejected frame or Reset, which makes the next frame count as a break.
    /// </summary>
    private bool _continuous;
    public int Revision { get; private set; }

    /// <summary>
    /// Takes the laps marked for the average with a valid time, ordered by lap number, and keeps
    /// the last 3, 5 or 10; any other count falls back to 5 (count 7 gives 5). Returns an empty
    /// array while replaying or for an unknown car.
    /// </summary>
    private double[] AverageLaps(int car, int count)
    {
        if (_recordEvents && _history.TryGetValue(car, out var h))
        {
            var valid = h.Laps.Where(l => l.IncludedInAverage && ValidLap(l.Seconds)).OrderBy(l => l.Number);
            return [.. valid.TakeLast(count is 3 or 5 or 10 ? count : 5).Select(l => l.Seconds)];
        }
        return [];
    }

    /// <summary>
    /// NaN when there are no samples, which LapText shows as "—".
    /// </summary>
    public double AverageLap(int car, int count)
    {
        var values = AverageLaps(car, count);
        return values is { Length: > 0 } ? values.Average() : double.NaN;
    }

    public int AverageSamples(int car, int count) => AverageLaps(car, count).Length;

    public IReadOnlyList<PitwallLap> LapHistory(int car)
        => _history.TryGetValue(car, out var h) ? [.. h.Laps] : [];

    /// <summary>
    /// Builds a dense list from lap 1 to the later of the last completed lap (h.Lap - 1) and the
    /// highest recorded number. Duplicate numbers keep the last one added, and gaps get NaN
    /// placeholders. Example: h.Lap 6 with laps 2 and 4 recorded gives five entries, and laps 1, 3
    /// and 5 are placeholders. A negative count clamps to an empty list.
    /// </summary>
    public IReadOnlyList<PitwallLap> SessionLaps(int car)
    {
        if (!_history.TryGetValue(car, out var h))
            return [];
        var known = h.Laps.GroupBy(l => l.Number).ToDictionary(g => g.Key, g => g.Last());
        var current = Math.Max(h.Lap - 1, known.Keys.DefaultIfEmpty(0).Max());
        var count = Math.Clamp(current, 0, 20000);
        return [.. Enumerable.Range(1, count)
            .Select(n => known.TryGetValue(n, out var l) ? l : new PitwallLap(n, double.NaN, false, "—"))];
    }

    /// <summary>
    /// Per-car state carried across frames. Update clears its pit and lap tracking fields whenever
    /// frames are not continuous.
    /// </summary>
    private sealed class History
    {
        public string Driver = "";
        public string Number = "";
        public int Lap;
        public int Visits;
        public bool? InPit;
        public double? PitStart, LastPitDuration;
        public bool LapTouchedPit;
        public double? TireStart;
        public readonly Queue<double> CleanLaps = new();
        public bool PendingClean;
        public double LastSeen = double.NaN;
        /// <summary>
        /// -1 means no completed lap is waiting for its time.
        /// </summary>
        public int PendingLap = -1;
        public double PendingAt, PreviousPct = double.NaN;
        public double? LastPitExit;
        public int? StintStartLap;
        public readonly List<PitwallLap> Laps = [];
        public readonly PitwallStopCounter Stops = new();
        public readonly PitwallSectors Sectors = new();
        public double PreviousPctTime;
        public DateTime LineCrossedUtc;
    }

    /// <summary>
    /// Commits the waiting lap with the current LastLapTime. A value equal to the one seen before
    /// the lap ended is treated as stale for 1 s after the lap was flagged. Example: LastSeen 92.4
    /// and lap flagged at t=100: a value of 92.4 at t=100.5 waits, while 92.4 at t=101 is recorded.
    /// </summary>
    private static void RecordPending(History h, double last, double time)
    {
        if (h.PendingLap < 0 || !ValidLap(last)) return;
        if (last == h.LastSeen && time - h.PendingAt < 1) return;
        // Redundant OnPitRoad samples or re-delivered telemetry must not duplicate a pit-in lap.
        h.Laps.RemoveAll(l => l.Number == h.PendingLap);
        h.Laps.Add(new PitwallLap(h.PendingLap, last, h.PendingClean, h.Driver));
        // Drops the earliest-added entry, which is not necessarily the lowest lap number.
        if (h.Laps.Count > 2000) h.Laps.RemoveAt(0);
        if (h.PendingClean) { h.CleanLaps.Enqueue(last); while (h.CleanLaps.Count > 10) h.CleanLaps.Dequeue(); }
        h.PendingLap = -1;
        h.LastSeen = last;
    }

    /// <summary>
    /// Returns false and stores nothing when not live, when replaying, for a non-finite or negative
    /// progress, or for an unknown car.
    /// </summary>
    public bool ConfirmTires(int car, double progress)
    {
        if (!IsLive || !_recordEvents || !double.IsFinite(progress) || progress < 0 || !_history.TryGetValue(car, out var history))
            return false;
        history.TireStart = progress;
        return true;
    }

    /// <summary>
    /// Null in the same cases as ConfirmTires, when no tire start is set, or when progress lies
    /// before the start.
    /// </summary>
    public double? TireLaps(int car, double progress)
        => !IsLive
            || !_recordEvents
            || !_history.TryGetValue(car, out var history)
            || history.TireStart is not { } start
            || !double.IsFinite(progress)
            || progress < start
                ? null
                : progress - start;

    /// <summary>
    /// _identity is cleared here, so Update must set it after calling Reset.
    /// </summary>
    public void Reset()
    {
        _history.Clear(); _events.Clear(); _identity = ""; _time = -1;
        _flags = null;
        _incidents.Reset();
        _stamp = default; _continuous = false;
        Rows = [];
        Classes = [];
        IsLive = false;
        Revision++;
    }

    public void Update(VisionSessionSnapshot session, VisionTelemetryFrame frame, DateTime now)
    {
        // Rejects disconnected frames, timestamps more than 1 s ahead or at least 2 s old, an
        // invalid session time, and a session number mismatch when both are known. The display is
        // blanked, but history and events are kept.
        if (!frame.IsConnected || frame.TimestampUtc > now.AddSeconds(1) ||
            now - frame.TimestampUtc >= TimeSpan.FromSeconds(2) ||
            !double.IsFinite(frame.SessionTime) || frame.SessionTime < 0 ||
            session.SessionNumber >= 0 && frame.SessionNumber >= 0 && session.SessionNumber != frame.SessionNumber)
        {
            // Bumps Revision only on the transition from live to not live.
            if (IsLive) Revision++;
            IsLive = false;
            _continuous = false;
            _flags = null;
            Rows = [];
            Classes = [];
            Status = frame.IsConnected ? "Daten veraltet / Sitzungswechsel" : "Warte auf iRacing";
            Flags = Weather = Remaining = "—";
            return;
        }
        bool delayed = PitwallPlayback.IsDelayed(frame);
        double t = PitwallPlayback.Clock(frame);
        string identity = session.SessionIdentity + "|" + session.TrackCacheKey + "|" + session.SessionType;
        // A new identity, or a live clock that goes back more than 0.5 s, wipes everything. Replay
        // frames are exempt from the clock check.
        if (identity != _identity || !frame.IsReplay && _time >= 0 && frame.SessionTime < _time - 0.5)
        { Reset(); _identity = identity; }
        if (IsLive && frame.TimestampUtc == _stamp) return;
        // A frame continues the previous one only if it follows an accepted frame, lies 0 to 2.5 s
        // later on the clock and is in the same recording mode. Example: previous 100.0 and new
        // 102.0 continues; new 103.0 is a break.
        bool add = _continuous && t - _time is >= 0 and <= 2.5 && _recordEvents == !delayed;
        if (!add)
        {
            // After a break, pit and lap transitions cannot be trusted. Marking LapTouchedPit
            // keeps the next completed lap out of the clean laps, and a Lap of -1 stops a lap from
            // going pending.
            foreach (var h in _history.Values)
            {
                h.InPit = null; h.PitStart = null; h.Lap = -1; h.LapTouchedPit = true;
                h.PendingLap = -1; h.StintStartLap = null; h.PreviousPct = double.NaN;
                h.LineCrossedUtc = default; h.Stops.BreakObservation(); h.Sectors.BreakObservation();
            }
            _flags = null;
            _incidents.Reset();
        }
        _session = session; _recordEvents = !delayed; _eventTime = t; IsLive = true;
        _continuous = true;
        _stamp = frame.TimestampUtc; _time = t;
        Track = string.IsNullOrWhiteSpace(session.TrackName) ? "iRacing" : $"{session.TrackName} · {session.SessionType}";
        Status = delayed ? "REPLAY · Aufzeichnung" : "LIVE · iRacing";
        // The remaining time is shown only when it is below 604800 s.
        Flags = FlagText(frame.SessionFlags); Remaining = double.IsFinite(frame.SessionTimeRemaining) && frame.SessionTimeRemaining is >= 0 and < 604800 ? Clock(frame.SessionTimeRemaining) : "—"; Weather = frame.TrackWetness;
        // Flags are compared by their text, so bit changes that render the same text add no event.
        if (_flags is int oldFlags && FlagText(oldFlags) != Flags) Add("Sitzung", $"Flaggen: {Flags}");
        _flags = frame.SessionFlags;
        // Drops negative car indices, the pace car and spectators.
        var drivers = session.Drivers.Values.Where(d => d.CarIdx >= 0 && !d.IsPaceCar && !d.IsSpectator).ToArray();
        var known = drivers.Select(d => d.CarIdx).ToHashSet();
        Classes = [.. drivers.GroupBy(d => d.CarClassId).OrderBy(g => g.First().CarClassName).Select(g => new PitwallClass(g.Key, $"{g.First().CarClassName} · {g.Count()}"))];
        var result = new List<PitwallRow>();
        // Classes are ordered by their fastest valid estimated lap; a class with none sorts as
        // 10000 s.
        foreach (var group in drivers.GroupBy(d => d.CarClassId)
            .OrderBy(g => g.Min(d => ValidLap(d.EstimatedLapTimeSeconds) ? d.EstimatedLapTimeSeconds : 10000)))
        {
            // Class position, then overall position, then CarIdx. Position maps unknown places to
            // int.MaxValue, so those cars sort last.
            var order = group.OrderBy(d => Position(frame.ClassPosition, d.CarIdx, d.SessionClassPosition))
                .ThenBy(d => Position(frame.OverallPosition, d.CarIdx, d.SessionPosition)).ThenBy(d => d.CarIdx).ToArray();
            // w is the class leader, used for the gap to leader; ahead is the previous row in the
            // class.
            VisionDriverInfo? ahead = null; var w = order[0];
            foreach (var d in order)
            {
                int i = d.CarIdx;
                int lap = Get(frame.CarLap, i, -1);
                bool? pit = GetNullable(frame.OnPitRoad, i);
                double started = Get(frame.CarLapDistancePercent, i, float.NaN);
                int rawSurface = Get(frame.CarTrackSurface, i, -1);
                // Without a valid lap fraction and surface, the pit state is treated as unknown,
                // so no pit transitions fire.
                bool currentTelemetry = double.IsFinite(started) && started is >= 0 and <= 1 && rawSurface >= 0;
                if (!currentTelemetry) pit = null;
                double current = LapValue(frame.LastLapTime, i, d.SessionLastLapTimeSeconds);
                double best = LapValue(frame.BestLapTime, i, d.SessionBestLapTimeSeconds);
                string driver = string.IsNullOrWhiteSpace(d.FullName) ? d.DisplayName : d.FullName;
                History h;
                // A delayed frame gets a fresh, unstored History every frame, so replay never
                // alters live history.
                if (delayed)
                    h = new History { Number = d.CarNumber, Lap = lap, InPit = pit, Driver = driver, LapTouchedPit = true };
                else if (!_history.TryGetValue(i, out h!) || h.Number != d.CarNumber)
                    _history[i] = h = new History { Number = d.CarNumber, Lap = lap, InPit = pit, Driver = driver, LapTouchedPit = true, LastSeen = current };
                else
                {
                    if (h.Driver != driver) { Add(d, $"Fahrerwechsel: {driver}"); h.Driver = driver; h.LapTouchedPit = true; h.PendingLap = -1; }
                    // Pit entry counts only on a known false-to-true transition, so a break (InPit
                    // null) cannot add a visit.
                    if (h.InPit == false && pit == true) { h.Visits++; h.PitStart = _time; h.LapTouchedPit = true; h.StintStartLap = null; Add(d, "Boxeneinfahrt"); }
                    // On pit exit the duration runs from PitStart when that is known, and the
                    // stint counts from the current lap.
                    if (h.InPit == true && pit == false)
                    { h.LastPitDuration = h.PitStart is null ? null : _time - h.PitStart.Value; h.LastPitExit = _time; h.StintStartLap = lap < 0 ? null : lap;
                        Add(d, "Boxengasse verlassen" + (h.LastPitDuration is { } p ? $" · Einfahrt bis Ausfahrt: {Seconds(p)}" : ""));
                        h.PitStart = null; h.LapTouchedPit = true; }
                    if (lap >= 0 && lap > h.Lap)
                    {
                        // iRacing's lap-complete value precedes TrackSurface=1 in recorded data. Complete laps
                        // therefore remain pending; in-progress frames do not allow an earlier value to leak.
                        h.PendingLap = lap == h.Lap + 1 && h.Lap > 0 ? h.Lap : -1; h.PendingAt = _time;
                        // A lap is clean when it never touched pit road and the car is off pit
                        // road now.
                        h.PendingClean = !h.LapTouchedPit && pit == false;
                        h.LapTouchedPit = pit == true;
                    }
                    // A lap counter going backwards drops the pending lap, the tire start and the
                    // stint start.
                    if (lap >= 0 && lap < h.Lap) { h.PendingLap = -1; h.LapTouchedPit = true; h.TireStart = null; h.StintStartLap = null; }
                    if (currentTelemetry && lap >= 0)
                        RecordPending(h, Get(frame.LastLapTime, i, float.NaN), _time);
                    // While nothing is pending, LastSeen follows the last-lap value so that
                    // RecordPending can tell a stale value from a new one.
                    if (h.PendingLap < 0)
                        h.LastSeen = current;
                    if (lap >= 0) h.Lap = lap;
                    if (pit is not null) h.InPit = pit;
                    h.LapTouchedPit |= pit == true;
                }
                if (!delayed)
                {
                    // The telemetry best lap is added as a lap outside the average when its number
                    // is not already in the history.
                    int bn = Get(frame.CarBestLapNumber, i, -1);
                    if (bn > 0 && ValidLap(best) && !h.Laps.Any(l => l.Number == bn))
                        h.Laps.Add(new PitwallLap(bn, best, false, "—"));
                }
                double lapPercent = Get(frame.CarLapDistancePercent, i, float.NaN);
                bool fresh = double.IsFinite(lapPercent) && lapPercent is >= 0 and <= 1;
                // Line crossings are stamped only on continuous live frames while the car is off
                // pit road.
                if (_recordEvents && add && pit == false && PitwallLineCrossing.Crossed(h.PreviousPct, lapPercent, t - h.PreviousPctTime, session.TrackLengthMeters, false))
                    h.LineCrossedUtc = now;
                h.PreviousPct = fresh ? lapPercent : double.NaN;
                h.PreviousPctTime = t;
                int surface = Get(frame.CarTrackSurface, i, -1);
                if (_recordEvents)
                {
                    // Speed is passed only for the player's own car while the local driver is in
                    // it.
                    if (h.Stops.Observe(t, lapPercent, surface, pit, session.TrackLengthMeters, i == frame.PlayerCarIdx && frame.LocalIsInCar == true ? frame.SpeedMetersPerSecond : null))
                        Add(d, $"Boxenstopp erkannt · {h.Stops.Count}");
                    h.Sectors.Observe(t, lap, lapPercent, pit == false && surface == 3, session.SectorStarts, session.TrackLengthMeters);
                }

                // The incident detector reports through a callback, so its events carry the
                // detector's own time.
                if (_recordEvents)
                    _incidents.Observe(i, t, lap, lapPercent, surface, pit, session.TrackLengthMeters, (message, at) => Add(d, message, at));
                string status = pit == true ? "In der Boxengasse" : !fresh ? "—" : surface == 0 ? "Neben der Strecke" : "Auf der Strecke";
                // The SCHWARZ and REPARATUR labels are appended when their bits are set in
                // CarSessionFlags.
                if ((Get(frame.CarSessionFlags, i, 0) & 0x00010000) != 0) status += " · SCHWARZ";
                if ((Get(frame.CarSessionFlags, i, 0) & 0x00100000) != 0) status += " · REPARATUR";
                int op = Position(frame.OverallPosition, i, d.SessionPosition);
                int cl = Position(frame.ClassPosition, i, d.SessionClassPosition);
                // The class colour is masked to 24 bits and written as hex. The leader's gap cell
                // shows LEADER only when its class position is 1.
                result.Add(new PitwallRow(i, d.CarClassId, d.CarClassName, "#" + (d.CarClassColor & 0xFFFFFF).ToString("X6"), PosText(op), PosText(cl), d.CarNumber, string.IsNullOrWhiteSpace(d.TeamName) ? "—" : d.TeamName, driver,
                    lap >= 0 ? lap.ToString() : "—", LapText(current), LapText(best), LapText(AverageLap(i, 5)),
                    i == w.CarIdx ? cl == 1 ? "LEADER" : "—" : Gap(frame, session.IsRaceSession, w, d), ahead == null ? "—" : Gap(frame, session.IsRaceSession, ahead, d),
                    status, h.Visits.ToString(), h.PitStart is { } ps ? Seconds(_time - ps) : h.LastPitDuration is { } lpd ? Seconds(lpd) : "—")
                {
                    // BestLapNumber uses the telemetry lap number when it is between 1 and 99999.
                    // Otherwise it uses the latest history lap within 2 ms of the best time, or is
                    // left empty.
                    BestSeconds = best,
                    IRating = d.IRating > 0 ? d.IRating.ToString() : "—",
                    SafetyRating = string.IsNullOrWhiteSpace(d.License) ? "—" : d.License,
                    StatusColor = pit == true ? "#EE5555" : !fresh ? "#777777" : surface == 0 ? "#F0BB55" : "#70D6A1",
                    LastPit = h.LastPitExit is { } last ? Clock(last) : "—",
                    BestLapNumber = ValidLap(best) && Get(frame.CarBestLapNumber, i, -1) is > 0 and var bestLapNumber && bestLapNumber < 100000
                        ? "Rd. " + bestLapNumber
                        : h.Laps.LastOrDefault(l => Math.Abs(l.Seconds - best) < 0.002) is { } bestLap ? "Rd. " + bestLap.Number : "",
                    StintLaps = pit == false && h.StintStartLap is { } stint && lap >= stint ? (lap - stint).ToString() : "—",
                    LineCrossedUtc = h.LineCrossedUtc,
                    Stops = delayed ? "—" : h.Stops.Count.ToString(),
                    TireType = PitwallTires.Local(session, frame, i)
                });
                // Set after the row is built, so the next car's interval is measured to this one.
                ahead = d;
            }
        }
        // The class best is matched with a 0.0005 s tolerance to absorb float rounding.
        var classBest = result.Where(r => ValidLap(r.BestSeconds)).GroupBy(r => r.ClassId).ToDictionary(g => g.Key, g => g.Min(r => r.BestSeconds));
        result = [.. result.Select(r => r with { IsClassBest = ValidLap(r.BestSeconds) && classBest.TryGetValue(r.ClassId, out var cb) && Math.Abs(r.BestSeconds - cb) < .0005 })];
        // Sectors are presented against every car that has history. Delayed rows keep no sector
        // data.
        Rows = [.. result.Select(r => !_history.TryGetValue(r.CarIdx, out var to) || delayed
            ? r : r with { Sectors = to.Sectors.Present(result.Where(p => _history.ContainsKey(p.CarIdx)).Select(p => _history[p.CarIdx].Sectors)) })];
        Revision++;
    }

    /// <summary>
    /// The event time is the supplied time or the frame clock. The newest event goes first and the
    /// list is trimmed to 200.
    /// </summary>
    private void Add(VisionDriverInfo driver, string message, double? at = null)
    {
        if (!_recordEvents) return;
        double time = at ?? _eventTime;
        _events.Insert(0, new PitwallEvent(Clock(time), "#" + driver.CarNumber, message, string.IsNullOrWhiteSpace(driver.FullName) ? driver.DisplayName : driver.FullName, driver.TeamName)
        { ClassId = driver.CarClassId, CarIdx = driver.CarIdx, Number = driver.CarNumber,
          SessionIdentity = _session.SessionIdentity, SessionNumber = _session.SessionNumber, SessionTime = time });
        if (_events.Count > 200) _events.RemoveRange(200, _events.Count - 200);
    }

    /// <summary>
    /// Session-level events carry no driver or team and use the last accepted clock.
    /// </summary>
    private void Add(string car, string message)
    {
        if (!_recordEvents) return;
        _events.Insert(0, new PitwallEvent(Clock(_time), car, message, "", ""));
        if (_events.Count > 200) _events.RemoveRange(200, _events.Count - 200);
    }

    /// <summary>
    /// Outside races, the gap is the difference in best laps and is shown only when the car is not
    /// faster. In races, both cars must share a class and be known to be off pit road. The distance
    /// is laps plus lap fraction. Example: ahead on lap 10 at 0.2 and car on lap 9 at 0.9 gives
    /// 0.3, converted to seconds by PitwallGap; a distance of 1.4 gives "+1 L".
    /// </summary>
    public static string Gap(VisionTelemetryFrame f, bool race, VisionDriverInfo ahead, VisionDriverInfo car)
    {
        if (!race)
        {
            double a = LapValue(f.BestLapTime, ahead.CarIdx, ahead.SessionBestLapTimeSeconds), b = LapValue(f.BestLapTime, car.CarIdx, car.SessionBestLapTimeSeconds);
            return ValidLap(a) && ValidLap(b) && b >= a ? "+" + (b - a).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) : "—";
        }
        if (ahead.CarClassId != car.CarClassId || GetNullable(f.OnPitRoad, ahead.CarIdx) != false || GetNullable(f.OnPitRoad, car.CarIdx) != false) return "—";
        int lap1 = Get(f.CarLap, ahead.CarIdx, -1), lap2 = Get(f.CarLap, car.CarIdx, -1);
        float p1 = Get(f.CarLapDistancePercent, ahead.CarIdx, float.NaN), p2 = Get(f.CarLapDistancePercent, car.CarIdx, float.NaN);
        if (lap1 < 0 || lap2 < 0 || !float.IsFinite(p1) || !float.IsFinite(p2) || p1 < 0 || p1 > 1 || p2 < 0 || p2 > 1) return "—";
        var d = (double)lap1 + p1 - lap2 - p2;
        if (d < 0) return "—";
        if (d >= 1) return "+" + Math.Floor(d).ToString("0") + " L";
        double seconds = PitwallGap.Seconds(f, ahead, car, d);
        return double.IsFinite(seconds) ? "+" + seconds.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) : "—";
    }

    /// <summary>
    /// Full-course yellow replaces the ordinary yellow, and green is shown only when no other flag
    /// is listed.
    /// </summary>
    public static string FlagText(int f)
    {
        var g = new List<string>();
        if ((f & 0x0001) != 0) g.Add("ZIEL"); if ((f & 0x0002) != 0) g.Add("WEISS");
        if ((f & 0xC000) != 0) g.Add("FULL COURSE YELLOW"); else if ((f & 0x0108) != 0) g.Add("GELB");
        if ((f & 0x0010) != 0) g.Add("ROT"); if ((f & 0x0020) != 0) g.Add("BLAU");
        if ((f & 0x0004) != 0 && g.Count == 0) g.Add("GRÜN");
        return g.Count == 0 ? "Keine gemeldete Flagge" : string.Join(" · ", g);
    }
    /// <summary>
    /// Hours are not wrapped. Example: 90061 gives "25:01:01". Values outside 0 to 604800 give "—".
    /// </summary>
    public static string Clock(double t) => double.IsFinite(t) && t is >= 0 and <= 604800 ? $"{(int)t / 3600:00}:{(int)t / 60 % 60:00}:{(int)t % 60:00}" : "—";
    /// <summary>
    /// Accepts only times strictly between 1 and 3600 seconds.
    /// </summary>
    public static bool ValidLap(double t) => double.IsFinite(t) && t > 1 && t < 3600;
    /// <summary>
    /// Example: 83.456 gives "1:23.456".
    /// </summary>
    public static string LapText(double t) => ValidLap(t) ? $"{(int)t / 60}:{(t % 60).ToString("00.000", System.Globalization.CultureInfo.InvariantCulture)}" : "—";
    private static string Seconds(double t) => t.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " s";
    /// <summary>
    /// Uses the telemetry place when positive, otherwise the session fallback when positive,
    /// otherwise int.MaxValue.
    /// </summary>
    private static int Position(int[] a, int i, int fallback)
    { int p = Get(a, i, 0); return p <= 0 ? fallback <= 0 ? int.MaxValue : fallback : p; }
    private static string PosText(int p) => p == int.MaxValue ? "—" : p.ToString();
    /// <summary>
    /// Prefers the telemetry time and falls back to the session value; NaN when neither is valid.
    /// </summary>
    private static double LapValue(float[] a, int i, double fallback) { double t = Get(a, i, float.NaN); return ValidLap(t) ? t : ValidLap(fallback) ? fallback : double.NaN; }
    /// <summary>
    /// The uint cast makes a negative index fail the bounds check, so it returns the fallback.
    /// </summary>
    private static T Get<T>(T[] a, int i, T fallback) => a is null || (uint)i >= a.Length ? fallback : a[i];
    private static bool? GetNullable(bool[] a, int i) => a is null || (uint)i >= a.Length ? null : a[i];
}
