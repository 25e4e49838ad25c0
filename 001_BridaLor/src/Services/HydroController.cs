/*
 * Turns held buttons, a test button and timed flushes into pump power commands for one connected
 * device. Every change takes _stateLock, updates a flag or setting, then calls UpdatePump, which
 * works out one power value from all flags and sends it, so the device always gets the combined
 * result rather than the last request. StateChanged is raised only after the lock is released.
 * Start must run before the assigned trigger has any effect, since it attaches the input handlers;
 * Dispose detaches them and stops the pump.
 */
using BridaLor.Models;
using BridaLor.Settings;

namespace BridaLor.Services;

/// <summary>
/// Drives the HYDRO drink pump with SET_PUMP=P lines (P in percent, 0 stops; README, "Serial line
/// protocol"). The pump runs at PumpPower while the test button or the assigned trigger button is
/// held, and at full power for FlushDurationMs during a flush. StateChanged can be raised off the
/// UI thread.
/// </summary>
public sealed class HydroController : IDisposable
{
    /// <summary>
    /// Ten seconds; EndFlushAsync waits this long before a flush ends by itself.
    /// </summary>
    private const int FlushDurationMs = 10000;
    private const int FlushPower = 100;

    private readonly GlobalInputService _input;
    private readonly SettingsService _settingsService = new();
    /// <summary>
    /// Guards the device, the button flags, PumpPower, InputBinding and the flush source across the
    /// UI thread, input callbacks and the flush timer task.
    /// </summary>
    private readonly object _stateLock = new();
    private ConnectedDevice? _device;
    private CancellationTokenSource? _flushCancellationTokenSource;
    private bool _isStarted;
    private bool _isTestButtonPressed;
    private bool _isTriggerPressed;

    public HydroController(GlobalInputService input)
    {
        _input = input ?? throw new ArgumentNullException(nameof(input));
        var settings = _settingsService.Load();
        PumpPower = Math.Clamp(settings.HydroPumpPower, 0, 100);
        InputBinding = settings.HydroInputBinding ?? new InputBinding();
    }

    public ConnectedDevice? Device => _device;
    public bool IsConnected => _device?.IsConnected == true;
    public int PumpPower { get; private set; }
    public InputBinding InputBinding { get; private set; }
    public bool IsInputMonitoring => _isStarted && InputBinding.IsAssigned;
    /// <summary>
    /// A flush is active exactly while a token source exists; CancelFlush sets it back to null.
    /// </summary>
    public bool IsFlushActive => _flushCancellationTokenSource is not null;

    public event Action? StateChanged;

    public void Start()
    {
        // A second call would attach the input handlers twice.
        if (_isStarted)
        {
            return;
        }

        _isStarted = true;
        _input.InputPressed += Input_Pressed;
        _input.InputReleased += Input_Released;
        StateChanged?.Invoke();
    }

    public void SetDevice(ConnectedDevice? device)
    {
        lock (_stateLock)
        {
            if (ReferenceEquals(_device, device))
            {
                return;
            }

            // The outgoing pump is stopped before it is replaced, so it does not keep running.
            CancelFlush();
            Send(0);
            _device = device;
            // The new device receives no command here; its power is first sent by the next
            // UpdatePump.
            _isTestButtonPressed = false;
            _isTriggerPressed = false;
        }

        StateChanged?.Invoke();
    }

    public void SetPumpPower(int power)
    {
        lock (_stateLock)
        {
            PumpPower = Math.Clamp(power, 0, 100);
            var settings = _settingsService.Load();
            settings.HydroPumpPower = PumpPower;
            Save(settings);
            // With a button held the new power is sent at once; otherwise 0 is sent again.
            UpdatePump();
        }

        StateChanged?.Invoke();
    }

    public void SetTestButtonPressed(bool pressed)
    {
        lock (_stateLock)
        {
            _isTestButtonPressed = pressed;
            UpdatePump();
        }
    }

    public void StartFlush()
    {
        CancellationToken token;
        lock (_stateLock)
        {
            // Restarting cancels the running flush, so its EndFlushAsync returns and a full new
            // ten seconds begins.
            CancelFlush();
            _flushCancellationTokenSource = new CancellationTokenSource();
            token = _flushCancellationTokenSource.Token;
            UpdatePump();
        }

        StateChanged?.Invoke();
        // Not awaited; the captured token lets the delay task tell later whether its flush is
        // still the current one.
        _ = EndFlushAsync(token);
    }

    public void StopPump()
    {
        lock (_stateLock)
        {
            CancelFlush();
            _isTestButtonPressed = false;
            _isTriggerPressed = false;
            Send(0);
        }

        StateChanged?.Invoke();
    }

    public async Task<InputBinding?> CaptureAndAssignInputAsync(CancellationToken cancellationToken)
    {
        // Suspended so the pressed button does not also pump through the old binding.
        _input.Suspend();
        try
        {
            using var inputBindingService = new InputBindingService(_input);
            var binding = await inputBindingService.WaitForButtonPressAsync(cancellationToken);
            // On timeout the old binding stays in place and nothing is saved.
            if (binding is null)
            {
                return null;
            }

            lock (_stateLock)
            {
                InputBinding = binding;
                var settings = _settingsService.Load();
                settings.HydroInputBinding = binding;
                Save(settings);
            }

            StateChanged?.Invoke();
            return binding;
        }
        finally
        {
            _input.Resume();
        }
    }

    private async Task EndFlushAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(FlushDurationMs, token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        lock (_stateLock)
        {
            // The delay can finish just before StartFlush replaces the source; without this check
            // the old task would end the new flush early.
            if (_flushCancellationTokenSource?.Token != token)
            {
                return;
            }

            CancelFlush();
            UpdatePump();
        }

        StateChanged?.Invoke();
    }

    private void Input_Pressed(InputBinding input)
    {
        // Only presses are ignored while suspended; a release still clears the trigger, so a
        // button held before a capture stops the pump when let go.
        if (_input.IsSuspended || !InputBinding.Matches(input))
        {
            return;
        }

        lock (_stateLock)
        {
            _isTriggerPressed = true;
            UpdatePump();
        }
    }

    private void Input_Released(InputBinding input)
    {
        if (!InputBinding.Matches(input))
        {
            return;
        }

        lock (_stateLock)
        {
            _isTriggerPressed = false;
            UpdatePump();
        }
    }

    /// <summary>
    /// Callers hold _stateLock.
    /// </summary>
    private void UpdatePump()
    {
        // With PumpPower 60: an active flush gives 100 whatever is held, the test button or
        // trigger held gives 60, nothing held gives 0.
        Send(IsFlushActive ? FlushPower : _isTestButtonPressed || _isTriggerPressed ? PumpPower : 0);
    }

    private void Send(int power)
    {
        // Without a connected device the command is dropped, not queued.
        if (_device?.IsConnected == true)
        {
            _device.SendCommand($"SET_PUMP={power}");
        }
    }

    private void CancelFlush()
    {
        _flushCancellationTokenSource?.Cancel();
        _flushCancellationTokenSource?.Dispose();
        _flushCancellationTokenSource = null;
    }

    private void Save(ApplicationSettings settings)
    {
        try
        {
            _settingsService.Save(settings);
        }
        catch (Exception ex)
        {
            DebugLogger.Log($"Could not save Hydro settings: {ex.Message}");
        }
    }

    public void Dispose()
    {
        // Handlers are detached before StopPump so no input can start the pump again afterwards.
        _input.InputPressed -= Input_Pressed;
        _input.InputReleased -= Input_Released;
        StopPump();
        _isStarted = false;
    }
}
