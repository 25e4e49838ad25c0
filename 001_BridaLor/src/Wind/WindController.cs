/*
 * Runs a 20 ms background loop that turns telemetry or a static level into left and right fan
 * percentages and sends them to a connected device as SET_WIND commands. Callers attach a device
 * with SetWindDevice, push telemetry through UpdateTelemetry, and start or stop the loop. Each
 * tick picks the requested power by mode, smooths it, scales it per side through WindCalculator,
 * and sends only when the values change or the 250 ms heartbeat is due. The device, telemetry,
 * last-sent cache and smoothing state are shared between the loop thread and public callers under
 * _stateLock. The setters persist the wind settings through SettingsService and raise change
 * events.
 */
using BridaLor.Models;
using BridaLor.Services;
using BridaLor.Settings;
using BridaLor.Telemetry;

namespace BridaLor.Wind;

public sealed class WindController : IDisposable
{
    private readonly SettingsService _settingsService;
    private readonly ApplicationSettings _applicationSettings;
    /// <summary>
    /// This one settings object is read by every tick and written by SaveWind, so edits made
    /// through the setters take effect on the next tick.
    /// </summary>
    private readonly WindSettings _windSettings;

    /// <summary>
    /// These exist only between StartAsync and StopAsync; StopAsync disposes the token source and
    /// clears both.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;
    private Task? _updateTask;

    /// <summary>
    /// Starts disconnected, so speed mode yields 0 until the first telemetry arrives.
    /// </summary>
    private UnifiedTelemetryData _telemetryData = UnifiedTelemetryData.Disconnected();
    private ConnectedDevice? _windDevice;

    private bool _isStarted;
    private bool _isDisposed;
    private bool _staticWindEnabled;

    /// <summary>
    /// -1 lies outside 0..100, so the first send after a reset never matches the cache and is never
    /// skipped.
    /// </summary>
    private int _lastSentLeftPower = -1;
    private int _lastSentRightPower = -1;

    /// <summary>
    /// Exponential-smoothing state. Several paths reset it to 0 so the fans ramp up from stillness.
    /// </summary>
    private double _smoothedRequestedPower;
    /// <summary>
    /// Environment.TickCount64 of the last accepted command. A value of 0 makes the heartbeat due
    /// on the next tick.
    /// </summary>
    private long _lastSuccessfulCommandTimestamp;

    private readonly object _stateLock = new();

    /// <summary>
    /// The tick runs every 20 ms, and an unchanged output is resent once 250 ms pass without a
    /// successful command.
    /// </summary>
    private const int UpdateIntervalMs = 20;
    private const int SafetyHeartbeatIntervalMs = 250;

    public WindSettings Settings => _windSettings;

    public WindController()
    {
        _settingsService = new SettingsService();
        _applicationSettings = _settingsService.Load();
        _windSettings = _settingsService.LoadWind();

        // Points the application settings at the separately loaded wind section, so both refer to
        // the values the controller edits.
        _applicationSettings.Wind = _windSettings;
        _staticWindEnabled = _applicationSettings.Wind.StaticWindEnabled;

        CurrentOutput = new WindOutput();
    }

    public WindOutput CurrentOutput { get; private set; }
    public bool IsRunning => _isStarted;
    public bool IsDeviceConnected => _windDevice?.IsConnected ?? false;
    public bool StaticWindEnabled => _staticWindEnabled;

    public event Action<WindOutput>? OutputChanged;
    public event Action<bool>? StaticWindStateChanged;
    public event Action<int>? StaticPowerChanged;

    /// <summary>
    /// When the device is replaced, a stop is sent to the old one first. The cache and timestamp
    /// are cleared even for the same device, so the next tick sends fresh values. With no connected
    /// device the output is reset to zero.
    /// </summary>
    public void SetWindDevice(ConnectedDevice? device)
    {
        lock (_stateLock)
        {
            if (_windDevice is not null &&
                !ReferenceEquals(_windDevice, device))
            {
                TrySendStopCommand(_windDevice);
            }

            _windDevice = device;

            _lastSentLeftPower = -1;
            _lastSentRightPower = -1;
            _lastSuccessfulCommandTimestamp = 0;

            if (_windDevice?.IsConnected != true)
            {
                ResetOutput();
            }
        }
    }

    /// <summary>
    /// A null snapshot is ignored and the previous telemetry stays in use.
    /// </summary>
    public void UpdateTelemetry(UnifiedTelemetryData? telemetryData)
    {
        if (telemetryData is null)
        {
            return;
        }

        lock (_stateLock)
        {
            _telemetryData = telemetryData;
        }
    }

    /// <summary>
    /// Repeated calls while running do nothing. The returned task completes at once, and the loop
    /// runs on the thread pool until StopAsync cancels it.
    /// </summary>
    public Task StartAsync()
    {
        if (_isDisposed)
        {
            throw new ObjectDisposedException(nameof(WindController));
        }

        if (_isStarted)
        {
            return Task.CompletedTask;
        }

        _isStarted = true;

        _cancellationTokenSource = new CancellationTokenSource();

        _updateTask = Task.Run(
            () => RunUpdateLoopAsync(_cancellationTokenSource.Token),
            _cancellationTokenSource.Token);

        DebugLogger.Log("Wind controller started.");

        return Task.CompletedTask;
    }

    /// <summary>
    /// Fans are zeroed even when the loop is not running. After the loop has ended, a second forced
    /// 0,0 makes sure a tick that ran between the first stop and the cancel does not leave the fans
    /// on.
    /// </summary>
    public async Task StopAsync()
    {
        StopFans();

        if (!_isStarted)
        {
            ResetOutput();
            return;
        }

        _isStarted = false;

        if (_cancellationTokenSource is not null)
        {
            try
            {
                _cancellationTokenSource.Cancel();
            }
            catch
            {
            }
        }

        if (_updateTask is not null)
        {
            try
            {
                // Cancellation ends the loop normally; any other failure is only logged, so
                // shutdown continues.
                await _updateTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                DebugLogger.Log($"Error stopping wind controller: {ex.Message}");
            }
        }

        lock (_stateLock)
        {
            // ResetOutput then clears the cache and publishes a zero output to subscribers.
            SendOutput(0, 0, forceSend: true);

            ResetOutput();
        }

        _updateTask = null;
        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = null;

        DebugLogger.Log("Wind controller stopped.");
    }

    private async Task RunUpdateLoopAsync(CancellationToken cancellationToken)
    {
        // Cancelling the token makes WaitForNextTickAsync throw OperationCanceledException, which
        // ends the loop quietly.
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(UpdateIntervalMs));

        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            {
                UpdateController();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// The whole tick runs under the lock, so public setters and test sends cannot interleave with
    /// a send. While the device is disconnected, every tick resets the output.
    /// </summary>
    private void UpdateController()
    {
        lock (_stateLock)
        {
            if (_windDevice?.IsConnected != true)
            {
                ResetOutput();
                return;
            }

            var requestedPower = CalculateRequestedPower();
            var smoothedRequestedPower = ApplySmoothing(requestedPower);

            var safeRequestedPower = Math.Clamp(
                (int)Math.Round(smoothedRequestedPower),
                0,
                100);

            var leftPower = WindCalculator.CalculateLeftFanPower(
                safeRequestedPower,
                Settings);

            var rightPower = WindCalculator.CalculateRightFanPower(
                safeRequestedPower,
                Settings);

            var now = Environment.TickCount64;
            // A failed send leaves the timestamp unchanged, so the heartbeat stays due and every
            // later tick retries.
            var heartbeatRequired =
                now - _lastSuccessfulCommandTimestamp >= SafetyHeartbeatIntervalMs;

            SendOutput(leftPower, rightPower, heartbeatRequired);
        }
    }

    /// <summary>
    /// An unknown mode requests 0.
    /// </summary>
    private int CalculateRequestedPower()
    {
        return Settings.Mode switch
        {
            WindMode.Static => CalculateStaticPower(),
            WindMode.SpeedBased => CalculateSpeedBasedPower(),
            _ => 0
        };
    }

    /// <summary>
    /// The stored level is clamped into the window on every tick, so editing min or max changes the
    /// output without rewriting StaticPower.
    /// </summary>
    private int CalculateStaticPower()
    {
        if (!_staticWindEnabled)
        {
            return 0;
        }

        var minimumPower = Math.Clamp(
            Settings.StaticMinimumPower,
            0,
            100);

        var maximumPower = Math.Clamp(
            Settings.StaticMaximumPower,
            minimumPower,
            100);

        return Math.Clamp(
            Settings.StaticPower,
            minimumPower,
            maximumPower);
    }

    /// <summary>
    /// With no telemetry link this returns 0 directly, skipping the calculator's minimum and
    /// ignition floor.
    /// </summary>
    private int CalculateSpeedBasedPower()
    {
        if (!_telemetryData.IsConnected)
        {
            return 0;
        }

        return WindCalculator.CalculateSpeedBasedPower(
            _telemetryData.SpeedKmh,
            Settings);
    }

    /// <summary>
    /// Moves the stored value a fraction of the way toward the request on each tick. With smoothing
    /// 80 the factor is 0.2, so from 0 toward 50 the value goes 10, 18, 24.4, and so on. Smoothing
    /// 0 jumps straight to the request.
    /// </summary>
    private double ApplySmoothing(int requestedPower)
    {
        var smoothingPercent = Math.Clamp(Settings.SmoothingPercent, 0, 100);

        if (smoothingPercent == 0)
        {
            _smoothedRequestedPower = requestedPower;
            return _smoothedRequestedPower;
        }

        var responseFactor = 1.0 - smoothingPercent / 100.0;

        // The 0.02 floor means even 100% smoothing still moves 2% per tick instead of freezing.
        responseFactor = Math.Clamp(
            responseFactor,
            0.02,
            1.0);

        _smoothedRequestedPower +=
            (requestedPower - _smoothedRequestedPower) * responseFactor;

        // Snaps to the target once within 0.05, so the value stops creeping by ever-smaller
        // amounts.
        if (Math.Abs(requestedPower - _smoothedRequestedPower) < 0.05)
        {
            _smoothedRequestedPower = requestedPower;
        }

        return _smoothedRequestedPower;
    }

    /// <summary>
    /// Every caller holds _stateLock. An unforced call with values equal to the last-sent pair is
    /// skipped.
    /// </summary>
    private void SendOutput(
        int leftPower,
        int rightPower,
        bool forceSend = false)
    {
        if (_windDevice?.IsConnected != true)
        {
            return;
        }

        leftPower = Math.Clamp(leftPower, 0, 100);
        rightPower = Math.Clamp(rightPower, 0, 100);

        if (!forceSend &&
            leftPower == _lastSentLeftPower &&
            rightPower == _lastSentRightPower)
        {
            return;
        }

        var command = $"SET_WIND={leftPower},{rightPower}";

        var sent = _windDevice.SendCommand(command);

        // On failure the cache and timestamp stay as they were, so the same values are retried on
        // later ticks.
        if (!sent)
        {
            return;
        }

        _lastSentLeftPower = leftPower;
        _lastSentRightPower = rightPower;
        _lastSuccessfulCommandTimestamp = Environment.TickCount64;

        var output = new WindOutput
        {
            LeftPower = leftPower,
            RightPower = rightPower,
            FansEnabled = leftPower > 0 || rightPower > 0
        };

        CurrentOutput = output;

        // Subscribers get a copy, so they cannot change CurrentOutput. The handlers run on the
        // calling thread while the lock is held.
        OutputChanged?.Invoke(output.Clone());
    }

    public void ToggleStaticWind()
    {
        SetStaticWindEnabled(!_staticWindEnabled);
    }

    /// <summary>
    /// The flag and the persisted setting are updated, saved and announced together under the lock.
    /// </summary>
    public void SetStaticWindEnabled(bool enabled)
    {
        lock (_stateLock)
        {
            _staticWindEnabled = enabled;
            Settings.StaticWindEnabled = enabled;

            SaveSettings();

            StaticWindStateChanged?.Invoke(enabled);
        }
    }

    /// <summary>
    /// The calculator does the stepping. Saving and the event happen only when the level actually
    /// moved, and the event is raised after the lock is released.
    /// </summary>
    public void IncreaseStaticPower()
    {
        int updatedPower;
        bool valueChanged;

        lock (_stateLock)
        {
            var previousPower = Settings.StaticPower;

            Settings.StaticPower = WindCalculator.IncreaseStaticPower(
                Settings.StaticPower,
                Settings);

            updatedPower = Settings.StaticPower;
            valueChanged = updatedPower != previousPower;

            if (valueChanged)
            {
                SaveSettings();
            }
        }

        if (valueChanged)
        {
            StaticPowerChanged?.Invoke(updatedPower);
        }
    }

    public void DecreaseStaticPower()
    {
        int updatedPower;
        bool valueChanged;

        lock (_stateLock)
        {
            var previousPower = Settings.StaticPower;

            Settings.StaticPower = WindCalculator.DecreaseStaticPower(
                Settings.StaticPower,
                Settings);

            updatedPower = Settings.StaticPower;
            valueChanged = updatedPower != previousPower;

            if (valueChanged)
            {
                SaveSettings();
            }
        }

        if (valueChanged)
        {
            StaticPowerChanged?.Invoke(updatedPower);
        }
    }

    /// <summary>
    /// The requested level is clamped into the static window before it is compared and stored.
    /// </summary>
    public void SetStaticPower(int power)
    {
        int clampedPower;
        bool valueChanged;

        lock (_stateLock)
        {
            var minimumPower = Math.Clamp(
                Settings.StaticMinimumPower,
                0,
                100);

            var maximumPower = Math.Clamp(
                Settings.StaticMaximumPower,
                minimumPower,
                100);

            clampedPower = Math.Clamp(
                power,
                minimumPower,
                maximumPower);

            valueChanged = Settings.StaticPower != clampedPower;

            Settings.StaticPower = clampedPower;

            if (valueChanged)
            {
                SaveSettings();
            }
        }

        if (valueChanged)
        {
            StaticPowerChanged?.Invoke(clampedPower);
        }
    }

    /// <summary>
    /// Zeroing the smoothing makes the new mode ramp up from 0.
    /// </summary>
    public void SetMode(WindMode mode)
    {
        lock (_stateLock)
        {
            Settings.Mode = mode;
            _smoothedRequestedPower = 0;

            SaveSettings();
        }
    }

    /// <summary>
    /// Unlike SetMode, this keeps the current smoothed value.
    /// </summary>
    public void SetSpeedBasedMode(SpeedBasedWindMode mode)
    {
        lock (_stateLock)
        {
            Settings.SpeedBasedMode = mode;

            SaveSettings();
        }
    }

    /// <summary>
    /// Saves only the wind section. Failures are logged and swallowed, so a setter never throws
    /// because of disk errors.
    /// </summary>
    public void SaveSettings()
    {
        try
        {
            _applicationSettings.Wind = _windSettings;
            _settingsService.SaveWind(_windSettings);
            DebugLogger.Log(
                $"Wind settings saved: " +
                $"step={_windSettings.StaticPowerStep}, " +
                $"min={_windSettings.StaticMinimumPower}, " +
                $"max={_windSettings.StaticMaximumPower}.");
        }
        catch (Exception ex)
        {
            DebugLogger.Log($"Could not save wind settings: {ex.Message}");
        }
    }

    /// <summary>
    /// This is a forced send. While the loop runs, the next tick replaces it as soon as the
    /// computed values differ from it.
    /// </summary>
    public void TestLeftFan(int power)
    {
        lock (_stateLock)
        {
            var safePower = Math.Clamp(power, 0, 100);

            SendOutput(
                leftPower: safePower,
                rightPower: 0,
                forceSend: true);
        }
    }

    public void TestRightFan(int power)
    {
        lock (_stateLock)
        {
            var safePower = Math.Clamp(power, 0, 100);

            SendOutput(
                leftPower: 0,
                rightPower: safePower,
                forceSend: true);
        }
    }

    public void TestBothFans(int power)
    {
        lock (_stateLock)
        {
            var safePower = Math.Clamp(power, 0, 100);

            SendOutput(
                leftPower: safePower,
                rightPower: safePower,
                forceSend: true);
        }
    }

    /// <summary>
    /// Zeroing the smoothing means fans restarted by the loop ramp up from 0 rather than from the
    /// old level.
    /// </summary>
    public void StopFans()
    {
        lock (_stateLock)
        {
            _smoothedRequestedPower = 0;

            SendOutput(
                leftPower: 0,
                rightPower: 0,
                forceSend: true);
        }
    }

    /// <summary>
    /// Callers need the next send to go through and the heartbeat to be due, so this clears the
    /// cache and timestamp. It then publishes an all-zero output.
    /// </summary>
    private void ResetOutput()
    {
        _smoothedRequestedPower = 0;
        _lastSentLeftPower = -1;
        _lastSentRightPower = -1;
        _lastSuccessfulCommandTimestamp = 0;

        CurrentOutput = new WindOutput();
        OutputChanged?.Invoke(CurrentOutput.Clone());
    }

    /// <summary>
    /// Writes directly to the device, leaving this controller's cache untouched, and swallows any
    /// exception so that swapping devices continues.
    /// </summary>
    private static void TrySendStopCommand(ConnectedDevice? device)
    {
        try
        {
            if (device?.IsConnected == true)
            {
                device.SendCommand("SET_WIND=0,0");
            }
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        // The flag is set before stopping, so later StartAsync calls throw
        // ObjectDisposedException; exceptions from stopping are swallowed.
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;

        try
        {
            // Blocks on the async stop. The loop and StopAsync await with ConfigureAwait(false),
            // so this does not need the UI thread to finish.
            StopAsync().GetAwaiter().GetResult();
        }
        catch
        {
        }
    }
}
