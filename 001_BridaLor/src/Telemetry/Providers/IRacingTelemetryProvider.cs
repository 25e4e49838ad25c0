/*
 * Reads live iRacing telemetry on a background loop and republishes it in the app's own shapes,
 * and also carries out pitwall camera, replay and pit commands against the same connection.
 * StartAsync launches MonitorIRacingAsync, which registers handlers with the SDK client.
 * HandleTelemetryUpdate turns every sample into UnifiedTelemetryData and, when a rate gate or the
 * high-rate flag allows, into a VisionTelemetryFrame. HandleSessionInfoUpdate builds a
 * VisionSessionSnapshot and the list of camera choices. The latest frame, snapshot, camera
 * choices, sim controller and live-camera bookmark are shared under _cameraLock, so every pitwall
 * command checks a consistent pair of frame and session before sending anything. The controller
 * exists only while the monitor loop runs; StopAsync or DisposeAsync end the loop.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using BridaLor.Services;
using BridaLor.Pitwall;
using BridaLor.Vision.Driver;
using SVappsLAB.iRacingTelemetrySDK;
using SVappsLAB.iRacingTelemetrySDK.SimControl;
using BridaLor.Vision.Telemetry;

namespace BridaLor.Telemetry.Providers
{
    // Lists the telemetry variables this provider reads; they match the values read from
    // TelemetryData in HandleTelemetryUpdate.
    [RequiredTelemetryVars(
        TelemetryVar.Speed, TelemetryVar.RPM, TelemetryVar.Gear,
        TelemetryVar.Throttle, TelemetryVar.Brake, TelemetryVar.Clutch,
        TelemetryVar.EngineWarnings, TelemetryVar.SteeringWheelAngle, TelemetryVar.BrakeABSactive,
        TelemetryVar.LatAccel, TelemetryVar.LongAccel, TelemetryVar.VertAccel,
        TelemetryVar.LFspeed, TelemetryVar.RFspeed, TelemetryVar.LRspeed,
        TelemetryVar.RRspeed, TelemetryVar.TireLF_RumblePitch, TelemetryVar.TireRF_RumblePitch,
        TelemetryVar.TireLR_RumblePitch, TelemetryVar.TireRR_RumblePitch, TelemetryVar.YawRate,
        TelemetryVar.VelocityY, TelemetryVar.ShiftGrindRPM, TelemetryVar.LFshockVel,
        TelemetryVar.RFshockVel, TelemetryVar.LRshockVel, TelemetryVar.RRshockVel,
        TelemetryVar.IsOnTrackCar, TelemetryVar.PlayerCarIdx, TelemetryVar.CamCarIdx,
        TelemetryVar.CamGroupNumber, TelemetryVar.CamCameraNumber, TelemetryVar.IsOnTrack,
        TelemetryVar.SessionTime, TelemetryVar.SessionNum, TelemetryVar.IsReplayPlaying,
        TelemetryVar.ReplaySessionTime, TelemetryVar.ReplaySessionNum, TelemetryVar.ReplayPlaySpeed,
        TelemetryVar.ReplayPlaySlowMotion, TelemetryVar.CarIdxTrackSurface, TelemetryVar.CarIdxLapDistPct,
        TelemetryVar.CarIdxLap, TelemetryVar.CarIdxPosition, TelemetryVar.CarIdxClassPosition,
        TelemetryVar.CarIdxOnPitRoad, TelemetryVar.CarIdxSessionFlags, TelemetryVar.CarIdxEstTime,
        TelemetryVar.CarIdxBestLapTime, TelemetryVar.CarIdxBestLapNum, TelemetryVar.CarIdxTireCompound,
        TelemetryVar.CarIdxLastLapTime, TelemetryVar.LapBestLapTime, TelemetryVar.LapCurrentLapTime,
        TelemetryVar.LapDeltaToSessionBestLap, TelemetryVar.LapDeltaToSessionBestLap_OK, TelemetryVar.FuelLevel,
        TelemetryVar.FuelLevelPct, TelemetryVar.PitSvFlags, TelemetryVar.PitSvFuel,
        TelemetryVar.dpFuelAutoFillEnabled, TelemetryVar.dpFuelAutoFillActive, TelemetryVar.dcBrakeBias,
        TelemetryVar.dcTractionControl, TelemetryVar.dcABS, TelemetryVar.CarLeftRight,
        TelemetryVar.SessionFlags, TelemetryVar.LFtempCL, TelemetryVar.LFtempCM,
        TelemetryVar.LFtempCR, TelemetryVar.RFtempCL, TelemetryVar.RFtempCM,
        TelemetryVar.RFtempCR, TelemetryVar.LRtempCL, TelemetryVar.LRtempCM,
        TelemetryVar.LRtempCR, TelemetryVar.RRtempCL, TelemetryVar.RRtempCM,
        TelemetryVar.RRtempCR, TelemetryVar.Lap, TelemetryVar.LapCompleted,
        TelemetryVar.LapDistPct, TelemetryVar.SessionLapsRemain, TelemetryVar.SessionTimeRemain,
        TelemetryVar.OnPitRoad, TelemetryVar.PlayerTrackSurface, TelemetryVar.PlayerCarMyIncidentCount,
        TelemetryVar.PlayerCarTeamIncidentCount, TelemetryVar.AirTemp, TelemetryVar.TrackTemp,
        TelemetryVar.RelativeHumidity, TelemetryVar.Precipitation, TelemetryVar.WindVel,
        TelemetryVar.WindDir, TelemetryVar.Skies, TelemetryVar.TrackWetness,
        TelemetryVar.WeatherDeclaredWet, TelemetryVar.Lat, TelemetryVar.Lon,
        TelemetryVar.YawNorth
    )]
    public sealed class IRacingTelemetryProvider : ITelemetryProvider, IAsyncDisposable, IVisionTelemetryProvider
    {
        // ── Pitwall ────────────────────────────────────────────────────

        private readonly object _cameraLock = new();
        // Most recent vision frame, replaced under _cameraLock by HandleTelemetryUpdate only when
        // a frame is built, and reset to Disconnected when the monitor loop ends.
        private BridaLor.Vision.Telemetry.VisionTelemetryFrame _cameraFrame
            = BridaLor.Vision.Telemetry.VisionTelemetryFrame.Disconnected;
        // Most recent session snapshot from HandleSessionInfoUpdate; it is not reset when the
        // monitor loop ends, so it keeps the last session seen.
        private BridaLor.Vision.Telemetry.VisionSessionSnapshot _cameraSession
            = BridaLor.Vision.Telemetry.VisionSessionSnapshot.Empty;
        // Flattened camera group and camera pairs from the latest session info, used both for
        // listing and for checking "Camera" requests.
        private BridaLor.Pitwall.PitwallCameraChoice[] _cameraChoices = Array.Empty<BridaLor.Pitwall.PitwallCameraChoice>();

        // Returns a copy so callers can keep or change the array without affecting the list later
        // replaced by session updates.
        public BridaLor.Pitwall.PitwallCameraChoice[] CapturePitwallCameras()
        {
            lock (_cameraLock)
            {
                return _cameraChoices.ToArray();
            }
        }

        // Executes one pitwall camera or replay action for the car the camera currently follows.
        // Checks run in order: the camera car must be in the session snapshot, the policy check
        // must return null, and the controller must exist while connected. Any failed check
        // returns a message string and nothing is sent. Exceptions from the SDK are turned into a
        // failure message instead of escaping.
        public string ControlPitwallCamera(string action, string expectedSession,
                                           int group = -1, int camera = -1)
        {
            lock (_cameraLock)
            {
                // The camera car comes from the latest frame, and its driver entry supplies the
                // car number and index needed for validation and switching.
                if (!_cameraSession.Drivers.TryGetValue(_cameraFrame.CameraCarIdx, out var driver))
                {
                    return "Aktuelles Kamerafahrzeug nicht verfügbar.";
                }

                // A non-null result from the policy check is a rejection message that is handed
                // back unchanged.
                var reason = BridaLor.Pitwall.PitwallCameraPolicy.Validate(
                    _cameraSession, _cameraFrame, driver.CarIdx, driver.CarNumber,
                    expectedSession, DateTime.UtcNow);
                if (reason != null)
                {
                    return reason;
                }

                if (_cameraController == null || !_isConnected)
                {
                    return "iRacing ist nicht verbunden.";
                }

                try
                {
                    switch (action)
                    {
                        case "Camera":
                            // Only a group and camera pair present in the latest session's camera
                            // list is accepted, which prevents sending numbers that session info
                            // never announced.
                            if (!_cameraChoices.Any(c => c.Group == group &&
                                                         c.Camera == camera))
                                return "Kamera nicht verfügbar.";
                            _cameraController.Camera.SwitchToCar(
                                driver.CarNumber, group, camera);
                            break;

                        case "PreviousCar":
                        case "NextCar":
                            // Race order for cycling cars: spectators and pace cars are left out,
                            // cars are sorted by their overall position in the latest frame, and
                            // cars with no position array, an index outside it, or a position of
                            // zero or less sort last, with CarIdx breaking ties so the order is
                            // stable.
                            var cars = _cameraSession.Drivers.Values
                                .Where(d => !d.IsSpectator && !d.IsPaceCar)
                                .OrderBy(d =>
                                {
                                    var order = _cameraFrame.OverallPosition;
                                    return order != null &&
                                           d.CarIdx >= 0 && d.CarIdx < order.Length &&
                                           order[d.CarIdx] > 0
                                        ? order[d.CarIdx]
                                        : int.MaxValue;
                                })
                                .ThenBy(d => d.CarIdx)
                                .ToArray();
                            int index = Array.FindIndex(cars, d => d.CarIdx == driver.CarIdx);
                            // The current car can be missing from the list, for example when it is
                            // the pace car, in which case no step can be taken.
                            if (index < 0 || cars.Length == 0)
                                return "Aktuelles Kamerafahrzeug nicht verfügbar.";
                            // Wraps around the ordered list: NextCar adds one and PreviousCar adds
                            // Length - 1, which is a step back modulo Length. With 5 cars,
                            // PreviousCar from index 0 gives (0 + 4) % 5 = 4, the last car, and
                            // NextCar from index 4 gives 0.
                            var target = cars[(index +
                                (action == "NextCar" ? 1 : cars.Length - 1))
                                % cars.Length];
                            // Keeps the current camera group and camera and only changes which car
                            // is followed.
                            _cameraController.Camera.SwitchToCar(
                                target.CarNumber,
                                _cameraFrame.CameraGroup,
                                _cameraFrame.CameraNumber);
                            break;

                        case "Slower":
                        case "Faster":
                            // A missing replay speed is treated as normal speed 1 before stepping
                            // up or down.
                            int speed =
                                BridaLor.Pitwall.PitwallReplaySpeed.Step(
                                    _cameraFrame.ReplayPlaySpeed ?? 1,
                                    action == "Faster");
                            _cameraController.Replay.SetPlaySpeed(speed, false);
                            break;

                        case "Forward":
                        case "Back":
                            // Seeks 10 seconds back or forward from the playback clock. The result
                            // must be finite and the frame's session time must be finite and not
                            // negative; otherwise nothing is sent.
                            double target0 = BridaLor.Pitwall.PitwallPlayback.Clock(
                                _cameraFrame) + (action == "Back" ? -10.0 : 10.0);
                            if (!double.IsFinite(target0) ||
                                !double.IsFinite(_cameraFrame.SessionTime) ||
                                _cameraFrame.SessionTime < 0)
                            {
                                return "Keine aktuelle iRacing-Verbindung.";
                            }
                            // The target is capped at the current session time so forward seeks
                            // cannot pass live, then converted to milliseconds and clamped to
                            // 0..int.MaxValue. Example: clock 100.5 with Forward gives 110.5; at
                            // session time 105 this becomes 105000 ms. Back from a clock of 5
                            // gives -5, which clamps to 0.
                            int target1 = (int)Math.Clamp(
                                Math.Min(target0, _cameraFrame.SessionTime) * 1000.0,
                                0, int.MaxValue);
                            // Uses the replay's own session number when it is known and not
                            // negative, otherwise the live session number, so seeks stay in the
                            // session being watched.
                            _cameraController.Replay.SearchSessionTime(
                                _cameraFrame.ReplaySessionNumber is int replaySession && replaySession >= 0
                                    ? replaySession
                                    : _cameraFrame.SessionNumber,
                                target1);
                            break;

                        case "Pause":
                            // Speed 0 pauses playback; the false argument is passed the same way
                            // for every speed change here.
                            _cameraController.Replay.SetPlaySpeed(0, false);
                            break;

                        case "Play":
                            _cameraController.Replay.SetPlaySpeed(1, false);
                            break;

                        default:
                            return "Unbekannter Kamerabefehl.";
                    }
                    return "Kamerabefehl an iRacing gesendet.";
                }
                catch (Exception)
                {
                    return "Kamerabefehl konnte nicht gesendet werden.";
                }
            }
        }

        // Applies a remote pit request and reports "sent" or "rejected". The request must match
        // the current car, session and frame, checked under the same lock and with the same
        // connection rule as camera commands. A request carrying an Adjustment takes the key path
        // and skips fuel, tire and repair changes entirely. Otherwise fuel, tire change and fast
        // repair are handed to the dispatcher together.
        public string ApplyPitwallPitCommand(BridaLor.Pitwall.TeamPitRequest request)
        {
            lock (_cameraLock)
            {
                if (_cameraController == null || !_isConnected ||
                    !PitwallRemotePit.MatchesCar(request, _cameraSession, _cameraFrame,
                                                 DateTime.UtcNow))
                {
                    return "rejected";
                }
                if (request.Adjustment is { } control)
                {
                    return PitwallControlKeys.Send(control, _cameraFrame)
                        ? "sent" : "rejected";
                }
                PitwallPitDispatcher.Apply(_cameraController.Pit, request.FuelLitres,
                    request.ChangeTires, request.FastRepair);
                return "sent";
            }
        }

        // Switches the camera to a chosen car number while keeping the current group and camera.
        // The car must pass the policy check and iRacing must be connected. A second request
        // within 350 ms of the last one is refused, because _lastCameraRequest is only updated
        // after a successful send. Its initial default value lets the first request through.
        public string SwitchPitwallCamera(int carIdx, string number, string expectedSession)
        {
            lock (_cameraLock)
            {
                var reason = BridaLor.Pitwall.PitwallCameraPolicy.Validate(
                    _cameraSession, _cameraFrame, carIdx, number, expectedSession, DateTime.UtcNow);
                if (reason != null)
                {
                    return reason;
                }
                if (_cameraController == null || !_isConnected)
                {
                    return "iRacing ist nicht verbunden.";
                }
                if (DateTime.UtcNow - _lastCameraRequest < TimeSpan.FromMilliseconds(350))
                {
                    return "Kamerawechsel wird bereits angefordert.";
                }
                try
                {
                    _cameraController.Camera.SwitchToCar(
                        number, _cameraFrame.CameraGroup, _cameraFrame.CameraNumber);
                    _lastCameraRequest = DateTime.UtcNow;
                    return $"Kamerawechsel auf #{number} an iRacing gesendet.";
                }
                catch (Exception ex)
                {
                    return $"Kamerawechsel nicht gesendet: {ex.Message}";
                }
            }
        }

        // Raised on every built frame while PitwallHighRateEnabled is set, as opposed to
        // VisionTelemetryUpdated, which follows the dashboard rate gate.
        public event Action<BridaLor.Vision.Telemetry.VisionTelemetryFrame>? PitwallTelemetryUpdated;

        // Jumps the replay to a recorded pitwall event: it follows the event's car, seeks to the
        // event's session time and plays at normal speed, in that order. Requests are throttled to
        // one per 700 ms through the _lastCameraRequest timestamp, which is shared with
        // SwitchPitwallCamera. Before jumping, the live camera is bookmarked so ReturnPitwallLive
        // can restore it.
        public string ReplayPitwallEvent(BridaLor.Pitwall.PitwallEvent entry)
        {
            lock (_cameraLock)
            {
                var reason = BridaLor.Pitwall.PitwallPlayback.ValidateReplay(
                    _cameraSession, _cameraFrame, entry, DateTime.UtcNow);
                if (reason != null)
                    return reason;
                if (_cameraController == null || !_isConnected)
                    return "iRacing ist nicht verbunden.";
                if (DateTime.UtcNow - _lastCameraRequest <
                    TimeSpan.FromMilliseconds(700))
                {
                    return "Replay-Sprung wird bereits angefordert.";
                }
                try
                {
                    // A bookmark from another session is dropped so that a restore cannot point at
                    // a car from an earlier session.
                    if (_liveCameraBookmark?.Session !=
                        _cameraSession.SessionIdentity)
                    {
                        _liveCameraBookmark = null;
                    }
                    // Only the first jump creates a bookmark; later jumps in the same session keep
                    // it, so returning live restores the camera that was in use before any replay
                    // started, not the car of the previous replay.
                    if (_liveCameraBookmark == null &&
                        _cameraSession.Drivers.TryGetValue(
                            _cameraFrame.CameraCarIdx, out var live))
                    {
                        _liveCameraBookmark = new
                            BridaLor.Pitwall.PitwallCameraBookmark(
                                _cameraSession.SessionIdentity,
                                live.CarIdx,
                                live.CarNumber,
                                _cameraFrame.CameraGroup,
                                _cameraFrame.CameraNumber);
                    }
                    _cameraController.Camera.SwitchToCar(
                        entry.Number,
                        _cameraFrame.CameraGroup,
                        _cameraFrame.CameraNumber);
                    _cameraController.Replay.SearchSessionTime(
                        entry.SessionNumber,
                        BridaLor.Pitwall.PitwallPlayback.SeekMilliseconds(
                            entry.SessionTime));
                    _cameraController.Replay.SetPlaySpeed(1, false);
                    _lastCameraRequest = DateTime.UtcNow;
                    return "Replay angefordert · 4 s Vorlauf. " +
                        "Ältere Szenen benötigen den iRacing-Replaypuffer.";
                }
                catch (Exception ex)
                {
                    return $"Replay-Sprung nicht gesendet: {ex.Message}";
                }
            }
        }

        // Leaves replay: seeks to the end of the replay, plays at normal speed, and restores the
        // bookmarked camera only if the bookmark belongs to expectedSession and still passes the
        // policy check. Without a usable bookmark, the current camera car is validated instead and
        // the camera stays as it is. The bookmark is cleared after a successful request either
        // way.
        public string ReturnPitwallLive(string expectedSession)
        {
            lock (_cameraLock)
            {
                var bookmark = _liveCameraBookmark;
                bool restoreCamera = bookmark != null &&
                    bookmark.Session == expectedSession &&
                    BridaLor.Pitwall.PitwallCameraPolicy.Validate(
                        _cameraSession, _cameraFrame, bookmark.CarIdx,
                        bookmark.Number, expectedSession,
                        DateTime.UtcNow) == null;
                // Validation below targets the bookmarked car when it will be restored, otherwise
                // the car now on camera; either one must be in the current session snapshot.
                int live = restoreCamera ? bookmark!.CarIdx
                    : _cameraFrame.CameraCarIdx;
                if (!_cameraSession.Drivers.TryGetValue(live, out var driver))
                    return "Aktuelles Kamerafahrzeug nicht verfügbar.";
                var reason =
                    BridaLor.Pitwall.PitwallCameraPolicy.Validate(
                        _cameraSession, _cameraFrame, driver.CarIdx,
                        driver.CarNumber, expectedSession, DateTime.UtcNow);
                if (reason != null)
                    return reason;
                if (_cameraController == null || !_isConnected)
                    return "iRacing ist nicht verbunden.";
                try
                {
                    // The replay jump to the end is sent first; the camera switch comes after it
                    // when a bookmark is being restored.
                    _cameraController.Replay.Search(
                        ReplaySearchMode.ToEnd);
                    _cameraController.Replay.SetPlaySpeed(1, false);
                    if (restoreCamera)
                    {
                        _cameraController.Camera.SwitchToCar(
                            bookmark!.Number,
                            bookmark.Group,
                            bookmark.Camera);
                    }
                    _liveCameraBookmark = null;
                    return "Zurück zu Live angefordert.";
                }
                catch (Exception ex)
                {
                    return "Live-Wiedergabe nicht angefordert: " + ex.Message;
                }
            }
        }
        // Linked to the token given to StartAsync, so cancelling either that token or this source
        // stops the monitor loop.
        private CancellationTokenSource? _cancellationTokenSource;
        // Background task running MonitorIRacingAsync; a task that has not completed means
        // monitoring is active.
        private Task? _monitorTask;
        private bool _isRunning;
        // Changed only through SetConnectionState, which raises ConnectionStateChanged on each
        // change.
        private bool _isConnected;
        // Once set, StartAsync throws and DisposeAsync returns at once.
        private bool _isDisposed;
        // Stopwatch timestamp of the last dashboard-rate vision frame, read and written with
        // Interlocked.
        private long _lastVisionTelemetryTicks;
        // When true, every telemetry sample builds a frame and raises PitwallTelemetryUpdated,
        // regardless of the dashboard rate gate. It is volatile because other threads can set it
        // while the telemetry callback reads it.
        public volatile bool PitwallHighRateEnabled;
        // The SDK's sim control interface, set under _cameraLock when the client is created and
        // cleared when the loop ends; a null value means no commands can be sent.
        private ISimController? _cameraController;
        // Time of the last successful camera switch or replay jump, used for the 350 ms and 700 ms
        // request throttles.
        private DateTime _lastCameraRequest;
        // Camera in use before the first replay jump in the current session. It is cleared on a
        // session change, on return to live and when monitoring stops.
        private BridaLor.Pitwall.PitwallCameraBookmark? _liveCameraBookmark;
        public IRacingTelemetryProvider()
        {
        }

        public event Action<UnifiedTelemetryData>? TelemetryUpdated;
        public event Action<bool>? ConnectionStateChanged;
        public event Action<VisionTelemetryFrame>? VisionTelemetryUpdated;
        public event Action<VisionSessionSnapshot>? VisionSessionUpdated;

        public string GameName => "iRacing";
        public bool IsRunning => _isRunning;

        // Starts monitoring without waiting for it: the loop runs on the thread pool and this
        // method returns a completed task. A call while a previous loop is still running does
        // nothing.
        public Task StartAsync(CancellationToken cancellationToken)
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(IRacingTelemetryProvider));
            }

            if (_monitorTask != null && !_monitorTask.IsCompleted)
            {
                return Task.CompletedTask;
            }

            _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _isRunning = true;

            _monitorTask = Task.Run(() => MonitorIRacingAsync(_cancellationTokenSource.Token), _cancellationTokenSource.Token);
            return Task.CompletedTask;
        }

        // Owns one SDK client for the whole monitoring run. Monitor delivers telemetry, session
        // info and errors to the handlers until the token is cancelled or it fails. Cancellation
        // ends quietly and other exceptions are logged, so the task normally completes without
        // throwing. The outer finally always clears the shared camera state and raises
        // disconnected events, so listeners see a clear end of data however the loop stopped.
        private async Task MonitorIRacingAsync(CancellationToken cancellationToken)
        {
            try
            {
                var client = TelemetryClient<TelemetryData>.Create(NullLogger.Instance, null);
                try
                {
                    lock (_cameraLock)
                    {
                        // Published under the lock because pitwall commands on other threads read
                        // the controller inside the same lock.
                        _cameraController = client.SimControl;
                    }
                    var handlers = new TelemetryHandlers<TelemetryData>
                    {
                        OnTelemetryUpdate = telemetry =>
                        {
                            HandleTelemetryUpdate(telemetry);
                            return Task.CompletedTask;
                        },
                        OnSessionInfoUpdate = session =>
                        {
                            HandleSessionInfoUpdate(session);
                            return Task.CompletedTask;
                        },
                        OnError = exception =>
                        {
                            DebugLogger.Log($"iRacing telemetry error: {exception.Message}");
                            return Task.CompletedTask;
                        }
                    };

                    DebugLogger.Log("iRacing telemetry monitoring started.");
                    await client.Monitor(handlers, cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    // The client is disposed before the shared state is cleared and listeners are
                    // told the connection is gone.
                    await client.DisposeAsync();
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                DebugLogger.Log($"iRacing telemetry provider failed: {ex.Message}");
            }
            finally
            {
                // Resetting the frame to Disconnected and emptying the camera list makes later
                // commands fail their checks instead of acting on stale data.
                lock (_cameraLock)
                {
                    _cameraController = null;
                    _cameraFrame = VisionTelemetryFrame.Disconnected;
                    _liveCameraBookmark = null;
                    _cameraChoices = Array.Empty<BridaLor.Pitwall.PitwallCameraChoice>();
                }
                _isRunning = false;
                SetConnectionState(false);
                TelemetryUpdated?.Invoke(UnifiedTelemetryData.Disconnected(GameName));
                VisionTelemetryUpdated?.Invoke(VisionTelemetryFrame.Disconnected);
                DebugLogger.Log("iRacing telemetry monitoring stopped.");
            }
        }

        // Converts one telemetry sample. The first sample after a disconnect flips the connection
        // state to true. UnifiedTelemetryData is published for every sample. A
        // VisionTelemetryFrame is built only when the dashboard gate is due or high-rate mode is
        // on. Missing SDK values fall back to 0, false, NaN or null as chosen per field.
        private void HandleTelemetryUpdate(TelemetryData telemetry)
        {
            SetConnectionState(true);

            // Speed arrives in metres per second and is multiplied by 3.6 for km/h, with negatives
            // raised to 0. Example: 50 m/s gives 180 km/h.
            var speedKmh = Math.Max(0d, (telemetry.Speed ?? 0f) * 3.6d);
            var rpm = Math.Max(0d, telemetry.RPM ?? 0f);
            var gear = telemetry.Gear ?? 0;

            var data = new UnifiedTelemetryData
            {
                GameName = GameName,
                IsConnected = true,
                IsOnTrack = telemetry.IsOnTrackCar ?? false,
                SpeedKmh = speedKmh,
                Rpm = rpm,
                Gear = gear,
                Throttle = Math.Clamp(telemetry.Throttle ?? 0f, 0f, 1f),
                Brake = Math.Clamp(telemetry.Brake ?? 0f, 0f, 1f),
                AbsActive = telemetry.BrakeABSactive ?? false,

                LateralAcceleration = telemetry.LatAccel ?? 0f,
                LongitudinalAcceleration = telemetry.LongAccel ?? 0f,
                VerticalAcceleration = telemetry.VertAccel ?? 0f,

                LeftFrontWheelSpeed = telemetry.LFspeed ?? 0f,
                RightFrontWheelSpeed = telemetry.RFspeed ?? 0f,
                LeftRearWheelSpeed = telemetry.LRspeed ?? 0f,
                RightRearWheelSpeed = telemetry.RRspeed ?? 0f,

                LeftFrontRumblePitch = telemetry.TireLF_RumblePitch ?? 0f,
                RightFrontRumblePitch = telemetry.TireRF_RumblePitch ?? 0f,
                LeftRearRumblePitch = telemetry.TireLR_RumblePitch ?? 0f,
                RightRearRumblePitch = telemetry.TireRR_RumblePitch ?? 0f,

                YawRate = telemetry.YawRate ?? 0f,
                LateralVelocity = telemetry.VelocityY ?? 0f,

                ShiftGrindRpm = telemetry.ShiftGrindRPM ?? 0f,

                LeftFrontShockVelocity = telemetry.LFshockVel ?? 0f,
                RightFrontShockVelocity = telemetry.RFshockVel ?? 0f,
                LeftRearShockVelocity = telemetry.LRshockVel ?? 0f,
                RightRearShockVelocity = telemetry.RRshockVel ?? 0f,

                TimestampUtc = DateTime.UtcNow
            };

            // Listeners of the unified data get every sample, independent of the vision rate gate
            // below.
            TelemetryUpdated?.Invoke(data);

            long now = Stopwatch.GetTimestamp();
            long last = Interlocked.Read(ref _lastVisionTelemetryTicks);
            // The dashboard gate opens when at least Stopwatch.Frequency / 65 ticks have passed,
            // which limits dashboard frames to about 65 per second. Example: with a frequency of
            // 10,000,000 ticks per second the gap is 153,846 ticks, about 15.4 ms.
            bool dashboardDue = now - last >=
                Stopwatch.Frequency / 65;
            // Returning here means _cameraFrame is not refreshed for this sample, so camera
            // commands work from the latest frame that was built.
            if (!dashboardDue && !PitwallHighRateEnabled)
            {
                return;
            }
            // The timestamp is advanced only on dashboard frames, so extra high-rate frames do not
            // push back the next dashboard frame.
            if (dashboardDue)
            {
                Interlocked.Exchange(ref _lastVisionTelemetryTicks, now);
            }
            // Traction control and ABS fall back to NaN rather than 0, which keeps a missing
            // setting apart from a setting of zero. The incident count is the larger of the
            // driver's and the team's count.
            var visionFrame = new VisionTelemetryFrame(
                true,
                telemetry.PlayerCarIdx ?? -1,
                telemetry.CamCarIdx ?? -1,
                telemetry.SessionTime ?? 0,
                telemetry.CarIdxLapDistPct,
                telemetry.CarIdxLap,
                telemetry.CarIdxPosition,
                telemetry.CarIdxClassPosition,
                telemetry.CarIdxOnPitRoad,
                telemetry.CarIdxSessionFlags?.Select(flag => (int)flag).ToArray(),
                telemetry.CarIdxEstTime,
                telemetry.CarIdxBestLapTime,
                telemetry.CarIdxLastLapTime,
                telemetry.LapBestLapTime ?? 0,
                telemetry.LapCurrentLapTime ?? 0,
                telemetry.LapDeltaToSessionBestLap ?? 0,
                telemetry.LapDeltaToSessionBestLap_OK ?? false,
                telemetry.FuelLevel ?? 0,
                telemetry.FuelLevelPct ?? 0,
                telemetry.dcBrakeBias ?? 0,
                telemetry.dcTractionControl ?? float.NaN,
                telemetry.dcABS ?? float.NaN,
                (int)telemetry.CarLeftRight.GetValueOrDefault(),
                (int)telemetry.SessionFlags.GetValueOrDefault(),
                AverageTemperature(
                    telemetry.LFtempCL, telemetry.LFtempCM, telemetry.LFtempCR),
                AverageTemperature(
                    telemetry.RFtempCL, telemetry.RFtempCM, telemetry.RFtempCR),
                AverageTemperature(
                    telemetry.LRtempCL, telemetry.LRtempCM, telemetry.LRtempCR),
                AverageTemperature(
                    telemetry.RRtempCL, telemetry.RRtempCM, telemetry.RRtempCR),
                telemetry.Lap ?? 0,
                telemetry.LapCompleted ?? 0,
                telemetry.LapDistPct ?? 0,
                telemetry.SessionLapsRemain ?? 0,
                telemetry.SessionTimeRemain ?? 0,
                telemetry.OnPitRoad ?? false,
                telemetry.IsOnTrackCar ?? false,
                (int)telemetry.PlayerTrackSurface.GetValueOrDefault(),
                Math.Max(
                    telemetry.PlayerCarMyIncidentCount ?? 0,
                    telemetry.PlayerCarTeamIncidentCount ?? 0),
                telemetry.AirTemp ?? 0,
                telemetry.TrackTemp ?? 0,
                telemetry.RelativeHumidity ?? 0,
                telemetry.Precipitation ?? 0,
                telemetry.WindVel ?? 0,
                telemetry.WindDir ?? 0,
                telemetry.Skies?.ToString() ?? string.Empty,
                telemetry.TrackWetness?.ToString() ?? string.Empty,
                telemetry.WeatherDeclaredWet ?? false,
                telemetry.Lat ?? 0,
                telemetry.Lon ?? 0,
                telemetry.Speed ?? 0,
                telemetry.YawNorth ?? 0,
                DateTime.UtcNow)
            {
                // Replay fields keep the SDK's nullable values so that a missing replay value
                // stays null instead of becoming 0.
                SessionNumber = telemetry.SessionNum ?? -1,
                IsReplay = telemetry.IsReplayPlaying ?? false,
                ReplaySessionTime = telemetry.ReplaySessionTime,
                ReplaySessionNumber = telemetry.ReplaySessionNum,
                ReplayPlaySpeed = telemetry.ReplayPlaySpeed,
                ReplaySlowMotion = telemetry.ReplayPlaySlowMotion,
                CarTrackSurface = telemetry.CarIdxTrackSurface?
                    .Select(v => (int)v).ToArray()
            };

            visionFrame.PitwallWeather = new PitwallWeatherData(
                telemetry.AirTemp, telemetry.TrackTemp,
                telemetry.RelativeHumidity, telemetry.Precipitation,
                telemetry.WindVel, telemetry.WindDir,
                telemetry.Skies?.ToString() ?? "",
                telemetry.TrackWetness?.ToString() ?? "",
                telemetry.WeatherDeclaredWet);
            visionFrame.PitwallFuelLitres = telemetry.FuelLevel;
            visionFrame.LocalIsInCar = telemetry.IsOnTrack;
            visionFrame.PitSettings = TeamPitSettings.Capture(
                telemetry.PitSvFlags is { } pitFlags ? (int)pitFlags : null,
                telemetry.PitSvFuel,
                TeamPitSettings.Switch(telemetry.dpFuelAutoFillEnabled),
                TeamPitSettings.Switch(telemetry.dpFuelAutoFillActive));
            visionFrame.ThrottleInput = telemetry.Throttle;
            visionFrame.BrakeInput = telemetry.Brake;
            visionFrame.SteeringWheelRadians = telemetry.SteeringWheelAngle;
            // The clutch value is clamped to 0..1 and inverted; a raw 0.2 becomes 0.8.
            visionFrame.ClutchInput = telemetry.Clutch is { } clutch
                ? 1f - Math.Clamp(clutch, 0f, 1f)
                : null;
            visionFrame.EngineRpm = telemetry.RPM;
            visionFrame.Gear = telemetry.Gear;
            // The pit limiter state is taken from the pit speed limiter flag in the engine warning
            // bits, or is null when no warnings value is present.
            visionFrame.PitLimiter = telemetry.EngineWarnings is { } engineWarnings
                ? engineWarnings.HasFlag(EngineWarnings.PitSpeedLimiter)
                : null;
            visionFrame.PitwallBrakeBias = telemetry.dcBrakeBias;
            visionFrame.AbsActive = telemetry.BrakeABSactive;
            visionFrame.WheelSlipActive =
                Vision.Driver.DriverTelemetryModel.EstimateWheelSlip(
                    telemetry.Speed, telemetry.Throttle,
                    telemetry.LFspeed, telemetry.RFspeed,
                    telemetry.LRspeed, telemetry.RRspeed);
            // The per-car arrays are copied with ToArray so the frame holds its own copies.
            visionFrame.CarBestLapNumber = telemetry.CarIdxBestLapNum?.ToArray();
            visionFrame.CarTireCompound = telemetry.CarIdxTireCompound?.ToArray();
            visionFrame.CameraGroup = telemetry.CamGroupNumber ?? -1;
            visionFrame.CameraNumber = telemetry.CamCameraNumber ?? -1;

            // The frame is stored before any event is raised, so camera commands issued from an
            // event handler already see this frame.
            lock (_cameraLock)
            {
                _cameraFrame = visionFrame;
            }
            if (PitwallHighRateEnabled)
            {
                PitwallTelemetryUpdated?.Invoke(visionFrame);
            }
            if (dashboardDue)
            {
                VisionTelemetryUpdated?.Invoke(visionFrame);
            }
        }

        // Builds the session snapshot from session info. Positions and lap times are taken from
        // the results of the session whose number equals CurrentSessionNum and are joined to
        // drivers by CarIdx. The finished snapshot replaces _cameraSession and the camera choice
        // list under the lock, and is then published.
        private void HandleSessionInfoUpdate(TelemetrySessionInfo session)
        {
            var drivers = new Dictionary<int, VisionDriverInfo>();
            var results = new Dictionary<int, (int Position, int ClassPosition, double Best, double Last)>();
            var currentSession = session.SessionInfo?.Sessions?
                .FirstOrDefault(candidate => candidate.SessionNum == session.SessionInfo.CurrentSessionNum);
            if (currentSession?.ResultsPositions != null)
            {
                foreach (var result in currentSession.ResultsPositions)
                {
                    // Result positions are stored with 1 added, and times of zero or less become
                    // 0. A driver without a result gets the default tuple, so position 0 and times
                    // 0.
                    results[result.CarIdx] = (
                        result.Position + 1,
                        result.ClassPosition + 1,
                        result.FastestTime > 0 ? result.FastestTime : 0,
                        result.LastTime > 0 ? result.LastTime : 0);
                }
            }

            if (session.DriverInfo?.Drivers != null)
            {
                foreach (var driver in session.DriverInfo.Drivers)
                {
                    results.TryGetValue(driver.CarIdx, out var result);
                    // A blank abbreviated name falls back to the user name, and then to an empty
                    // string.
                    string shortName = string.IsNullOrWhiteSpace(driver.AbbrevName)
                        ? driver.UserName ?? string.Empty
                        : driver.AbbrevName;
                    drivers[driver.CarIdx] = new VisionDriverInfo(
                        driver.CarIdx,
                        shortName,
                        driver.CarNumber ?? string.Empty,
                        driver.CarClassID,
                        driver.CarClassShortName ?? string.Empty,
                        driver.CarClassColor,
                        driver.IRating,
                        driver.LicString ?? string.Empty,
                        driver.LicColor ?? string.Empty,
                        result.Position,
                        result.ClassPosition,
                        driver.CarIsPaceCar != 0,
                        driver.IsSpectator != 0,
                        driver.CarClassEstLapTime,
                        result.Best,
                        result.Last,
                        driver.UserName ?? shortName ?? string.Empty,
                        string.Join("|", new[] { driver.FlairName, driver.ClubName }
                            .Where(value => !string.IsNullOrWhiteSpace(value))),
                        driver.CarScreenNameShort ?? driver.CarScreenName ?? string.Empty,
                        driver.TeamName ?? string.Empty);
                }
            }

            int playerCarIdx = session.DriverInfo?.DriverCarIdx ?? -1;
            // Counts only drivers that are neither pace car nor spectator.
            int classificationCount = drivers.Values.Count(d => !d.IsPaceCar && !d.IsSpectator);
            int incidentLimit = 0;
            string? incidentLimitText = session.WeekendInfo?.WeekendOptions?.IncidentLimit;
            if (!string.IsNullOrWhiteSpace(incidentLimitText))
            {
                // Only the digits of the limit text are kept: "17x" gives 17. Text with no digits
                // leaves an empty string, the parse fails and the limit stays 0.
                int.TryParse(new string(incidentLimitText.Where(char.IsDigit).ToArray()), out incidentLimit);
            }

            var snapshot = new VisionSessionSnapshot(
                playerCarIdx,
                drivers,
                string.Equals(currentSession?.SessionType, "Race", StringComparison.OrdinalIgnoreCase),
                session.DriverInfo?.DriverPitTrkPct ?? -1,
                session.WeekendInfo?.TrackID ?? 0,
                session.WeekendInfo?.TrackDisplayName ?? string.Empty,
                session.WeekendInfo?.TrackConfigName ?? string.Empty,
                classificationCount,
                incidentLimit,
                currentSession?.SessionType ?? string.Empty,
                session.WeekendInfo?.TrackName ?? string.Empty,
                session.WeekendInfo?.TrackNumTurns ?? 0,
                GetInGameStartDateTime(session),
                session.WeekendInfo?.WeekendOptions?.EarthRotationSpeedupFactor ?? 1,
                session.DriverInfo?.DriverCarSLFirstRPM ?? 0,
                session.DriverInfo?.DriverCarSLShiftRPM ?? 0,
                session.DriverInfo?.DriverCarSLLastRPM ?? 0,
                session.DriverInfo?.DriverCarSLBlinkRPM ?? 0,
                session.DriverInfo?.DriverCarRedLine ?? 0,
                session.WeekendInfo?.TeamRacing == 1)
            {
                SessionIdentity =
                    $"{session.WeekendInfo?.SessionID}:{session.WeekendInfo?.SubSessionID}:" +
                    $"{currentSession?.SessionNum}",
                TrackLengthMeters = BridaLor.Pitwall
                    .PitwallIncidentDetector.ParseTrackLength(
                        session.WeekendInfo?.TrackLength),
                PitSpeedLimitKph = DriverWidgetCatalog.ParseSpeedLimit(
                    session.WeekendInfo?.TrackPitSpeedLimit),
                SectorStarts = session.SplitTimeInfo?.Sectors?
                    .OrderBy(s => s.SectorNum).Select(s => s.SectorStartPct)
                    .ToArray() ?? Array.Empty<double>(),
                LocalTireCompounds = (session.DriverInfo?.DriverTires ?? new())
                    .Where(t => t.TireIndex >= 0 &&
                                !string.IsNullOrWhiteSpace(t.TireCompoundType))
                    .GroupBy(t => t.TireIndex)
                    .ToDictionary(g => g.Key,
                                  g => g.First().TireCompoundType),
                SessionNumber = currentSession?.SessionNum ?? -1
            };
            lock (_cameraLock)
            {
                // A change of session identity drops the live-camera bookmark, because its car and
                // camera belong to the old session.
                if (_cameraSession.SessionIdentity != snapshot.SessionIdentity)
                {
                    _liveCameraBookmark = null;
                }
                _cameraSession = snapshot;
                // Flattens every camera group into group and camera pairs, keeping only numbers
                // between 0 and ushort.MaxValue, and labels each pair with the group name and
                // camera name joined by " · ".
                _cameraChoices = (session.CameraInfo?.Groups ?? new())
                    .Where(g => g.GroupNum >= 0 && g.GroupNum <= ushort.MaxValue)
                    .SelectMany(g => (g.Cameras ?? new())
                        .Where(c => c.CameraNum >= 0 && c.CameraNum <= ushort.MaxValue)
                        .Select(c => new BridaLor.Pitwall.PitwallCameraChoice(
                            g.GroupNum, c.CameraNum, g.GroupName + " · " + c.CameraName)))
                    .ToArray();
            }
            VisionSessionUpdated?.Invoke(snapshot);
        }

        // Averages the readings that are present and finite and above -100, and returns NaN when
        // none is left. Example: (80, 82, null) gives 81; three missing readings give NaN.
        private static float AverageTemperature(float? left, float? middle, float? right)
        {
            float[] values = new[] { left, middle, right }
                .Where(value => value.HasValue &&
                                float.IsFinite(value.Value) && value.Value > -100)
                .Select(value => value!.Value)
                .ToArray();
            return values.Length == 0 ? float.NaN : values.Average();
        }

        // Combines the weekend's date with the parsed time of day when both are usable. With only
        // one of them it returns that one alone, and with neither it returns null. The time is
        // parsed with the invariant culture and treated as UTC.
        private static DateTime? GetInGameStartDateTime(TelemetrySessionInfo session)
        {
            var options = session.WeekendInfo?.WeekendOptions;
            if (options == null)
            {
                return null;
            }

            bool hasTime = DateTime.TryParse(
                options.TimeOfDay, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal |
                System.Globalization.DateTimeStyles.AdjustToUniversal |
                System.Globalization.DateTimeStyles.AllowWhiteSpaces,
                out DateTime clock);
            // Dates on or before the day after DateTime.MinValue count as missing, which covers an
            // unset default date.
            bool hasDate = options.Date > DateTime.MinValue.AddDays(1);
            if (hasDate && hasTime)
            {
                return options.Date.Date.Add(clock.TimeOfDay);
            }

            // When only the time parsed, clock carries whatever date the parse filled in along
            // with the time.
            return hasDate ? options.Date : (hasTime ? clock : (DateTime?)null);
        }

        // Raises ConnectionStateChanged and logs only on an actual change. Repeated calls with the
        // same value, such as true on every telemetry sample, do nothing.
        private void SetConnectionState(bool isConnected)
        {
            if (_isConnected == isConnected)
            {
                return;
            }

            _isConnected = isConnected;
            ConnectionStateChanged?.Invoke(isConnected);
            DebugLogger.Log(isConnected ? "iRacing telemetry connected." : "iRacing telemetry disconnected.");
        }

        // Cancels the loop and waits for it to finish, then releases the token source and marks
        // the provider stopped. The loop's own finally has already reported the disconnect, so the
        // final SetConnectionState(false) only acts when no loop ran. Calling it with nothing
        // started is harmless.
        public async Task StopAsync()
        {
            if (_cancellationTokenSource != null)
            {
                // Cancel can throw if the source is already disposed; that is ignored so stopping
                // continues.
                try { _cancellationTokenSource.Cancel(); } catch { }
            }

            if (_monitorTask != null)
            {
                try
                {
                    await _monitorTask;
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    DebugLogger.Log($"Error stopping iRacing telemetry: {ex.Message}");
                }
            }

            _monitorTask = null;
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
            _isRunning = false;
            SetConnectionState(false);
        }

        // Marks the provider disposed before stopping, so a StartAsync call made during or after
        // disposal throws. A second DisposeAsync returns at once.
        public async ValueTask DisposeAsync()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            await StopAsync();
        }
    }
}
