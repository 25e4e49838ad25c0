/*
 * Connects to iRacing through the telemetry SDK in a background reconnect loop and turns each
 * telemetry frame, together with the latest session info, into a snapshot of all cars.
 * Session-info updates refresh the cached session and the camera lists under _sync. Telemetry
 * updates read that cache and compare each car with its previous frame to spot off-track moments
 * and stopped cars. They record a diagnostic frame, then raise the snapshot and incident events
 * outside the lock. Replay and camera commands use the SDK's sim controller, while admin commands
 * are posted as key messages to the sim window one at a time. Nothing connects until Start is
 * called.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging.Abstractions;
using SVappsLAB.iRacingTelemetrySDK;
using SVappsLAB.iRacingTelemetrySDK.SimControl;

namespace DalraTor;

/// <summary>The outcome of a replay or camera command sent to iRacing.</summary>
public sealed record IRacingControlResult(bool Sent, string Message)
{
    /// <summary>
    /// A result that was not sent; every refusal before a command reaches the sim uses this.
    /// </summary>
    public static IRacingControlResult Rejected(string message) => new(false, message);
}

/// <summary>
/// All iRacing access of the race-control module: reads the sim through the telemetry SDK, raises
/// snapshots of cars and session, detects incidents (off track, stopped car), keeps recent frames
/// for diagnostics, runs replay and camera commands and types admin commands and chat into the sim
/// window. Events are raised on the telemetry thread.
/// </summary>
public sealed class IRacingRaceControlService : IAsyncDisposable
{
    /// <summary>
    /// Exact title passed to FindWindow; typing reports a not-found message when no top-level
    /// window has this title.
    /// </summary>
    const string SimWindowTitle = "iRacing.com Simulator";
    /// <summary>A car nearly stopped on track this long after it was last fast counts as a stopped car.</summary>
    const double StopAfterFastSeconds = 5;
    /// <summary>
    /// Receives one frame per telemetry update and is read back in CreateDiagnosticSnapshot.
    /// </summary>
    readonly IRacingDiagnosticBuffer _diagnostics = new();
    /// <summary>
    /// Per car index: last lap fraction and session time, the last time and speed above 60 km/h,
    /// and the surface. It is only touched under _sync and is emptied when the session key changes.
    /// </summary>
    readonly Dictionary<int, (double Distance, double Time, double FastTime, double FastKph, TrackLocation Surface)> _previous = [];
    /// <summary>
    /// Lets only one typed command run at a time, so the keystrokes of two commands never
    /// interleave in the chat box.
    /// </summary>
    readonly SemaphoreSlim _chatGate = new(1, 1);
    /// <summary>
    /// Guards the cached session, camera lists, per-car history, last snapshot and diagnostics
    /// between the telemetry thread and UI callers.
    /// </summary>
    readonly object _sync = new();
    CancellationTokenSource? _cts;
    Task? _monitorTask;
    /// <summary>
    /// Replaced with each new client's controller; commands read it once and also require
    /// IsConnected.
    /// </summary>
    ISimController? _simControl;
    TelemetrySessionInfo? _session;
    RaceControlSnapshot? _lastSnapshot;
    DateTime? _lastTelemetryUtc;
    IReadOnlyList<CameraGroupItem> _cameraGroups = [];

    public bool IsConnected { get; private set; }
    public IReadOnlyList<CameraItem> AvailableCameras { get; private set; } = [];
    public event Action<RaceControlSnapshot>? SnapshotUpdated;
    public event Action<IncidentItem>? IncidentDetected;
    public event Action<string>? StatusChanged;

    public void Start()
    {
        // A second call while a loop exists is ignored; DisposeAsync clears the task, so a later
        // Start runs a new loop.
        if (_monitorTask is not null) return;
        _cts = new CancellationTokenSource();
        _monitorTask = Task.Run(() => MonitorAsync(_cts.Token));
    }

    async Task MonitorAsync(CancellationToken token)
    {
        // Consecutive failed attempts, fed to the reconnect delay; reset to 0 when Monitor returns
        // without throwing.
        var failures = 0;
        while (!token.IsCancellationRequested)
        {
            try
            {
                // A fresh client each round; await using disposes it before the delay and the next
                // attempt.
                await using var client = TelemetryClient<TelemetryData>.Create(NullLogger.Instance, null);
                _simControl = client.SimControl;
                StatusChanged?.Invoke("Warte auf iRacing …");
                // Returns when monitoring ends or the token is cancelled; the handlers run on the
                // SDK's thread.
                await client.Monitor(new TelemetryHandlers<TelemetryData>
                {
                    OnTelemetryUpdate = telemetry => { OnTelemetry(telemetry); return Task.CompletedTask; },
                    OnSessionInfoUpdate = session => { OnSessionInfo(session); return Task.CompletedTask; },
                    OnError = error => { StatusChanged?.Invoke("iRacing-Fehler: " + error.Message); return Task.CompletedTask; }
                }, token);
                failures = 0;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (Exception ex) { failures++; StatusChanged?.Invoke("iRacing-Verbindung fehlgeschlagen: " + ex.Message); }
            // Every end of a round, normal or failed, marks the service disconnected until the
            // next telemetry frame sets it again.
            SetConnected(false);
            // Cancellation during the wait ends the loop instead of reconnecting.
            try { await Task.Delay(TelemetryReconnectPolicy.DelayAfterFailure(failures), token); }
            catch (OperationCanceledException) { break; }
        }
        SetConnected(false);
    }

    void SetConnected(bool connected)
    {
        // Raises StatusChanged only on a real change, because OnTelemetry calls this with true on
        // every frame.
        if (IsConnected == connected) return;
        IsConnected = connected;
        StatusChanged?.Invoke(connected ? "iRacing verbunden" : "iRacing getrennt");
    }

    void OnSessionInfo(TelemetrySessionInfo session)
    {
        // Session info without camera data leaves both camera lists empty.
        var groups = session.CameraInfo?.Groups ?? [];
        lock (_sync)
        {
            _session = session;
            // Missing names get placeholder labels, so the lists never hold null names.
            _cameraGroups = [.. groups.Select(group => new CameraGroupItem { Number = group.GroupNum, Name = group.GroupName ?? "Kamera" })];
            AvailableCameras = [.. groups.SelectMany(group => (group.Cameras ?? []).Select(camera => new CameraItem
            {
                GroupName = group.GroupName ?? "Kameragruppe", GroupNumber = group.GroupNum, Number = camera.CameraNum, Name = camera.CameraName ?? "Kamera"
            }))];
        }
    }

    void OnTelemetry(TelemetryData telemetry)
    {
        var now = DateTime.UtcNow;
        var detected = new List<IncidentItem>();
        RaceControlSnapshot snapshot;
        lock (_sync)
        {
            var weekend = _session?.WeekendInfo;
            // Telemetry's session number wins, then the session info's current number, and 0 when
            // neither is known.
            var sessionNumber = telemetry.SessionNum ?? _session?.SessionInfo?.CurrentSessionNum ?? 0;
            var sessionTime = telemetry.SessionTime ?? 0;
            // For example, track "TrackA" with config "Full" gives "TrackA|Full". Both keys stay
            // empty until session info has arrived.
            var trackMapKey = weekend is null ? "" : weekend.TrackName + "|" + weekend.TrackConfigName;
            var sessionKey = weekend is null ? "" : IncidentSessionIdentity.Build(weekend, trackMapKey, sessionNumber);
            // 0 when the length text is missing or can't be parsed.
            var trackLengthKm = ParseTrackLengthKm(weekend?.TrackLength);
            // A new session starts the per-car history afresh, so its first frame raises nothing.
            if (sessionKey != _lastSnapshot?.SessionKey) _previous.Clear();
            var cars = new List<RaceCarItem>();
            // Cars come only from the session's driver list, so no car is reported before the
            // first session info.
            foreach (var driver in _session?.DriverInfo?.Drivers ?? [])
            {
                var idx = driver.CarIdx;
                // Skipping negative indexes here keeps At safe, since At only checks the upper
                // bound.
                if (driver.IsSpectator != 0 || driver.CarIsPaceCar != 0 || idx < 0) continue;
                var distance = At(telemetry.CarIdxLapDistPct, idx, -1f);
                var surface = At(telemetry.CarIdxTrackSurface, idx, TrackLocation.NotInWorld);
                // TryGetValue leaves a default tuple for a new car; hasPrevious keeps that default
                // from being read as history.
                _previous.TryGetValue(idx, out var previous);
                var hasPrevious = _previous.ContainsKey(idx);
                var speed = 0.0;
                // Speed needs two frames, so on a car's first frame speed stays 0 and counts as
                // not valid.
                var validSpeed = hasPrevious && TelemetryMotionPolicy.TryCalculateSpeed(previous.Distance, previous.Time, distance, sessionTime, trackLengthKm, out speed);
                // The last moment the car was fast, so a stop braked over many samples is still seen; a reported stop forgets it.
                var (fastTime, fastKph) = validSpeed && speed > 60 ? (sessionTime, speed) : hasPrevious ? (previous.FastTime, previous.FastKph) : (double.NaN, 0);
                // Example: 140 km/h at session time 200.0, then 6 km/h on track at 203.5 gives
                // 203.5 − 200.0 = 3.5 ≤ 5, so the car is stopped. A NaN fast time makes the
                // comparison false.
                var stopped = validSpeed && surface == TrackLocation.OnTrack && speed < 10 && sessionTime - fastTime <= StopAfterFastSeconds;
                // After a stop the fast time is stored as NaN, so later slow frames stay false and
                // one stop is reported once until the car is fast again.
                _previous[idx] = (distance, sessionTime, stopped ? double.NaN : fastTime, fastKph, surface);
                // ClassColor pads the colour number to six hex digits, e.g. 255 gives "#0000FF".
                // Country joins the non-blank flair and club names with "|". SessionFlags is null
                // when the array is missing or too short.
                var car = new RaceCarItem
                {
                    CarIdx = idx, Number = driver.CarNumber ?? "", Driver = driver.UserName ?? "", Position = At(telemetry.CarIdxPosition, idx, 0),
                    ClassPosition = At(telemetry.CarIdxClassPosition, idx, 0), CarClass = driver.CarClassShortName ?? "", CarModel = driver.CarScreenName ?? "",
                    TeamName = driver.TeamName ?? "", Country = string.Join("|", new[] { driver.FlairName, driver.ClubName }.Where(value => !string.IsNullOrWhiteSpace(value))), ClassColor = "#" + driver.CarClassColor.ToString("X6"), Lap = At(telemetry.CarIdxLap, idx, 0),
                    LapDistance = distance, OnPitRoad = At(telemetry.CarIdxOnPitRoad, idx, false), TrackLocation = (int)surface, SpeedKph = speed,
                    LastLapTime = Math.Round(At(telemetry.CarIdxLastLapTime, idx, 0f), 3), BestLapTime = Math.Round(At(telemetry.CarIdxBestLapTime, idx, 0f), 3),
                    F2Time = At(telemetry.CarIdxF2Time, idx, 0f), FastRepairsUsed = At(telemetry.CarIdxFastRepairsUsed, idx, 0),
                    SessionFlags = telemetry.CarIdxSessionFlags is { } flags && idx < flags.Length ? (uint)flags[idx] : null,
                    HasValidTrackPosition = surface != TrackLocation.NotInWorld && distance >= 0
                };
                // Every listed car enters the snapshot, including replay frames and cars on pit
                // road; only incident detection is skipped below.
                cars.Add(car);
                // Replays replay old moments, so only live telemetry raises incidents.
                if (!hasPrevious || telemetry.IsReplayPlaying == true || car.OnPitRoad) continue;
                // Off track counts only on the step from OnTrack to OffTrack, so a car staying off
                // raises it once. The else-if allows at most one incident per car per frame.
                if (surface == TrackLocation.OffTrack && previous.Surface == TrackLocation.OnTrack)
                    detected.Add(CreateIncident(car, "Off Track", "MITTEL", 80, "Streckenoberfläche OnTrack → OffTrack", sessionKey, sessionNumber, sessionTime));
                else if (stopped)
                    detected.Add(CreateIncident(car, "Stehendes Fahrzeug", "HOCH", 70, $"Tempo {fastKph:0} → {speed:0} km/h auf der Strecke", sessionKey, sessionNumber, sessionTime));
            }
            // Values missing from telemetry become neutral defaults, and enums are passed on as
            // their names.
            snapshot = new RaceControlSnapshot(true, weekend?.TrackDisplayName ?? weekend?.TrackName ?? "", trackMapKey, weekend?.TrackNumTurns ?? 0,
                sessionNumber, sessionTime, telemetry.SessionTimeRemain ?? 0, telemetry.SessionLapsRemain ?? 0,
                (telemetry.SessionState ?? SessionState.Invalid).ToString(), (telemetry.SessionFlags ?? 0).ToString(), telemetry.PitsOpen ?? false,
                (telemetry.PaceMode ?? PaceMode.NotPacing).ToString(), cars)
            {
                SessionKey = sessionKey,
                SessionType = _session?.SessionInfo?.Sessions?.FirstOrDefault(session => session.SessionNum == sessionNumber)?.SessionType ?? "",
                IsOnTrack = telemetry.IsOnTrack ?? false,
                AutomationLive = telemetry.IsReplayPlaying != true
            };
            // Kept for session-change detection on the next frame, for replay jumps and for
            // diagnostics.
            _lastSnapshot = snapshot;
            _lastTelemetryUtc = now;
            _diagnostics.Add(new IRacingDiagnosticFrame(now, sessionKey, sessionNumber, sessionTime, snapshot.SessionState, snapshot.SessionFlags, snapshot.PitsOpen, snapshot.PaceMode,
                [.. cars.Select(car => new IRacingDiagnosticCar(car.CarIdx, car.Number, car.Driver, car.CarClass, car.Position, car.ClassPosition, car.Lap, car.LapDistance,
                    car.OnPitRoad, car.TrackLocation, car.SpeedKph, car.F2Time, car.FastRepairsUsed, car.SessionFlags))]));
        }
        // Events run after the lock is released, so handlers never hold _sync. The snapshot is
        // raised before the incidents of the same frame.
        SetConnected(true);
        SnapshotUpdated?.Invoke(snapshot);
        foreach (var incident in detected) IncidentDetected?.Invoke(incident);
    }

    /// <summary>
    /// Replay time starts equal to session time, and the car is the only participant. LapDistance
    /// is a lap fraction, so P0 shows 0.42 as 42 percent.
    /// </summary>
    static IncidentItem CreateIncident(RaceCarItem car, string type, string severity, int confidence, string evidence, string sessionKey, int sessionNumber, double sessionTime) => new()
    {
        Type = type, Source = "iRacing Live", Severity = severity, Confidence = confidence, ConfidenceText = $"{confidence} % Erkennungssicherheit",
        Evidence = evidence, Description = $"#{car.Number} {car.Driver}: {type} in Runde {car.Lap} bei {car.LapDistance:P0}",
        Cars = car.Number, CarNumber = car.Number, CarIdx = car.CarIdx, DriverName = car.Driver, Lap = car.Lap.ToString(), LapDistance = car.LapDistance,
        SessionKey = sessionKey, SessionNumber = sessionNumber, SessionTimeSeconds = sessionTime, ReplayTimeSeconds = sessionTime,
        Participants = [new IncidentParticipant { CarIdx = car.CarIdx, CarNumber = car.Number, DriverName = car.Driver }]
    };

    /// <summary>
    /// A null array or an index past its end gives the fallback.
    /// </summary>
    static T At<T>(T[]? values, int index, T fallback) => values is not null && index < values.Length ? values[index] : fallback;

    /// <summary>"5.79 km" or "3.60 mi" → kilometres; 0 when unknown.</summary>
    static double ParseTrackLengthKm(string? text)
    {
        var parts = (text ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Invariant culture makes "5.79" parse the same on a system whose decimal separator is a
        // comma.
        if (parts.Length == 0 || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var length)) return 0;
        // Example: "3.60 mi" gives 3.60 × 1.609344 ≈ 5.79 km. A number without a unit, or with any
        // other unit, is taken as kilometres.
        return parts.Length > 1 && parts[1].StartsWith("mi", StringComparison.OrdinalIgnoreCase) ? length * 1.609344 : length;
    }

    public IRacingDiagnosticSnapshot CreateDiagnosticSnapshot()
    {
        lock (_sync)
        {
            var now = DateTime.UtcNow;
            var snapshot = _lastSnapshot;
            // Age of the last telemetry frame in seconds, or -1 when none has arrived yet.
            return new IRacingDiagnosticSnapshot(now, IsConnected, _lastTelemetryUtc, _lastTelemetryUtc is { } last ? (now - last).TotalSeconds : -1,
                snapshot?.SessionKey, snapshot?.SessionNumber ?? 0, snapshot?.TrackName ?? "", snapshot?.TrackMapKey ?? "", snapshot?.TrackTurnCount ?? 0,
                snapshot?.IsOnTrack ?? false, _session?.DriverInfo?.Drivers?.Count ?? 0, snapshot?.SessionState ?? "", snapshot?.SessionTime ?? 0,
                snapshot?.Cars ?? [], _cameraGroups, AvailableCameras, _diagnostics.Snapshot());
        }
    }

    public IRacingControlResult ExecuteReplayControl(ReplayControlCommand command)
    {
        // Shape checks come before the connection check, so an invalid command is refused even
        // while offline.
        if (!ReplayControlPolicy.IsValid(command.Action, command.Speed, command.CameraGroup, command.CameraNumber, command.PreRollSeconds))
            return IRacingControlResult.Rejected("Ungültiger Replay-Befehl.");
        var sim = _simControl;
        if (!IsConnected || sim is null) return IRacingControlResult.Rejected("iRacing ist nicht verbunden.");
        // Lower-casing lets "Jump" match "jump"; any other action that passed validation falls to
        // the default branch.
        switch (command.Action.ToLowerInvariant())
        {
            case "jump":
            {
                if (command.Incident is null) return IRacingControlResult.Rejected("Kein Vorfall für den Replay-Sprung gewählt.");
                var snapshot = _lastSnapshot;
                // The policy maps the incident to a replay session and time, using the current
                // session key and number and the pre-roll. Its reason text is returned on refusal.
                if (!ReplayCommandPolicy.TryCreateTarget(command.Incident, snapshot?.SessionKey ?? "", snapshot?.SessionNumber ?? 0, command.PreRollSeconds, out var target, out var reason))
                    return IRacingControlResult.Rejected(reason);
                // The camera follows the command's car or else the incident's car, unless the
                // current camera is to be kept. A blank number skips the switch but still jumps.
                if (!command.KeepCurrentCamera && ReplayCommandPolicy.TryResolveCameraCarNumber(command.CarNumber, command.Incident.CarNumber, out var number) && number.Length > 0)
                    sim.Camera.SwitchToCar(number, command.CameraGroup, command.CameraNumber);
                // Search first, then play at normal speed, so the replay runs forward from the
                // target.
                sim.Replay.SearchSessionTime(target.SessionNumber, target.SessionTimeMilliseconds);
                sim.Replay.SetPlaySpeed(1, false);
                // For example, 3723000 ms shows as 01:02:03.
                return new(true, $"Replay bei {TimeSpan.FromMilliseconds(target.SessionTimeMilliseconds):hh\\:mm\\:ss} geöffnet.");
            }
            case "camera":
                // Unlike jump, a missing car here refuses the whole command.
                if (!ReplayCommandPolicy.TryResolveCameraCarNumber(command.CarNumber, command.Incident?.CarNumber, out var carNumber) || carNumber.Length == 0)
                    return IRacingControlResult.Rejected("Kein gültiges Fahrzeug für die Kamera.");
                sim.Camera.SwitchToCar(carNumber, command.CameraGroup, command.CameraNumber);
                return new(true, $"Kamera auf #{carNumber} gestellt.");
            case "speed":
                sim.Replay.SetPlaySpeed(command.Speed, false);
                return new(true, $"Replay-Geschwindigkeit {command.Speed}x.");
            case "seek":
                // The two flags choose incident or lap search, forward or back.
                sim.Replay.Search(command.SearchIncident
                    ? command.Next ? ReplaySearchMode.NextIncident : ReplaySearchMode.PrevIncident
                    : command.Next ? ReplaySearchMode.NextLap : ReplaySearchMode.PrevLap);
                return new(true, (command.Next ? "Nächste" : "Vorherige") + (command.SearchIncident ? " Vorfallstelle." : " Runde."));
            default:
                // Jumping to the end and playing at speed 1 returns the replay to the live
                // picture.
                sim.Replay.Search(ReplaySearchMode.ToEnd);
                sim.Replay.SetPlaySpeed(1, false);
                return new(true, "Zurück zum Live-Bild.");
        }
    }

    /// <summary>
    /// The SDK opens chat but cannot send free text, so admin commands and chat are typed into the
    /// sim window: open chat, the characters, Enter.
    /// </summary>
    public async Task<(bool Success, string Message)> SendAdminCommandAsync(string command)
    {
        // Syntax is checked before connection state, and only IsConnected is checked here, not the
        // window.
        if (!IRacingCommandPolicy.TryValidateSyntax(command, out _)) return (false, "Der Befehl ist für iRacing ungültig.");
        if (!IsConnected) return (false, "iRacing ist nicht verbunden.");
        // Waits without a timeout; finally releases the gate even when typing throws.
        await _chatGate.WaitAsync();
        // Type blocks in Thread.Sleep, so it runs on the thread pool rather than on the caller's
        // thread.
        try { return await Task.Run(() => SimWindow.Type(command.Trim())); }
        finally { _chatGate.Release(); }
    }

    public async ValueTask DisposeAsync()
    {
        _cts?.Cancel();
        // MonitorAsync normally ends through break, and a cancellation exception from it is
        // swallowed here.
        if (_monitorTask is not null) { try { await _monitorTask; } catch (OperationCanceledException) { } }
        _cts?.Dispose();
        _monitorTask = null;
    }

    static class SimWindow
    {
        /// <summary>
        /// The Win32 key-down, key-up and character window messages.
        /// </summary>
        const uint KeyDown = 0x0100, KeyUp = 0x0101, Char = 0x0102;
        const int OpenChatKey = 'T', EnterKey = 0x0D;

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "FindWindowW")]
        static extern IntPtr FindWindow(string? className, string windowName);

        [DllImport("user32.dll", EntryPoint = "PostMessageW")]
        static extern bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);

        public static (bool, string) Type(string text)
        {
            try
            {
                // A null class name matches a window of any class with this title.
                var window = FindWindow(null, SimWindowTitle);
                if (window == IntPtr.Zero) return (false, "Das iRacing-Fenster wurde nicht gefunden.");
                Press(window, OpenChatKey);
                // PostMessage only queues, so this pause separates opening chat from the first
                // character.
                Thread.Sleep(150);
                // Each UTF-16 char is posted as one character message, with the char in wParam.
                foreach (var character in text) PostMessage(window, Char, character, IntPtr.Zero);
                Press(window, EnterKey);
                // Success means the messages were posted; how the sim handles them is not checked.
                return (true, "An iRacing gesendet: " + text);
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                // Only a missing user32 or entry point is caught here; other exceptions reach the
                // caller.
                return (false, "Die Eingabe in das iRacing-Fenster ist auf diesem System nicht möglich.");
            }
        }

        static void Press(IntPtr window, int key)
        {
            // Down, then up, with no pause between them.
            PostMessage(window, KeyDown, key, IntPtr.Zero);
            PostMessage(window, KeyUp, key, IntPtr.Zero);
        }
    }
}
