/*
 * Builds every device controller, connects their events to its own, and drives them through start,
 * serial device refresh and shutdown. Telemetry updates pass through it to the wind and rumble
 * controllers before its own subscribers get them, while vision and wind events are forwarded
 * unchanged. StartAsync runs at most once, and RefreshDevicesAsync hands the scanned ports to the
 * hydro, wind and rumble controllers. After DisposeAsync, every public method that calls
 * ThrowIfDisposed throws ObjectDisposedException.
 */
using BridaLor.Models;
using BridaLor.Rumble;
using BridaLor.Telemetry;
using BridaLor.Vision.Telemetry;
using BridaLor.Wind;

namespace BridaLor.Services;

// Non-UI runtime facade over device discovery, telemetry ingestion, and Wind output.
public sealed class DeviceService : IAsyncDisposable, IVisionTelemetryProvider
{
    private readonly DeviceManager _deviceManager;
    private readonly TelemetryManager _telemetryManager;
    private readonly WindController _windController;
    private readonly GlobalInputService _globalInputService;
    private readonly WindHotkeyService _windHotkeyService;
    private readonly HydroController _hydroController;
    private readonly RumbleController _rumbleController;
    /// <summary>
    /// Set before StartAsync's first await, so a second call returns at once, even while the first
    /// is still starting; only DisposeAsync clears it.
    /// </summary>
    private bool _isStarted;
    private bool _isDisposed;

    // Owns telemetry and wind controller
    public DeviceService()
    {
        _deviceManager = new DeviceManager();
        _telemetryManager = new TelemetryManager();
        _windController = new WindController();
        _globalInputService = new GlobalInputService();
        // The hotkey service and the hydro controller both get this same input service, so it has
        // to be built before them.
        _windHotkeyService = new WindHotkeyService(_globalInputService, _windController);
        _hydroController = new HydroController(_globalInputService);
        _rumbleController = new RumbleController();

        // Subscribed here, so updates are relayed from the moment the telemetry manager starts;
        // DisposeAsync removes these exact handlers.
        _telemetryManager.TelemetryUpdated += TelemetryManager_TelemetryUpdated;
        _telemetryManager.VisionTelemetryUpdated += TelemetryManager_VisionTelemetryUpdated;
        _telemetryManager.VisionSessionUpdated += TelemetryManager_VisionSessionUpdated;
        _windController.OutputChanged += WindController_OutputChanged;
        _windController.StaticWindStateChanged += WindController_StaticWindStateChanged;
    }

    public TelemetryManager Telemetry => _telemetryManager;
    public WindController Wind => _windController;
    public HydroController Hydro => _hydroController;
    public RumbleController Rumble => _rumbleController;
    public GlobalInputService Input => _globalInputService;
    public WindHotkeyService WindHotkeys => _windHotkeyService;
    /// <summary>
    /// Read from the telemetry manager on each access rather than cached here.
    /// </summary>
    public UnifiedTelemetryData CurrentTelemetry => _telemetryManager.CurrentData;

    public event Action<UnifiedTelemetryData>? TelemetryUpdated;
    public event Action<VisionTelemetryFrame>? VisionTelemetryUpdated;
    public event Action<VisionSessionSnapshot>? VisionSessionUpdated;
    public event Action<WindOutput>? WindOutputChanged;
    public event Action<bool>? StaticWindStateChanged;
    public event Action? DevicesChanged;

    // Starts telemetry and wind processing
    public async Task StartAsync()
    {
        ThrowIfDisposed();

        if (_isStarted)
        {
            return;
        }

        _isStarted = true;
        DebugLogger.Log("Device service starting.");
        // The shared input service starts before the hotkey service and hydro controller that use
        // it, and telemetry starts last, after the controllers its updates are relayed to.
        await _globalInputService.StartAsync();
        _windHotkeyService.Start();
        _hydroController.Start();
        await _windController.StartAsync();
        await _rumbleController.StartAsync();
        await _telemetryManager.StartAsync();
        DebugLogger.Log("Device service started.");
    }

    // The single runtime point that turns the asynchronous serial scan result
    // into device-owning controllers.
    public async Task<bool> RefreshDevicesAsync()
    {
        ThrowIfDisposed();

        var rumbleDevice = _rumbleController.Device;
        // The rumble controller's current port, if it has one, is the only protected port passed
        // to the scan; with no rumble device the array is empty.
        var protectedPorts = rumbleDevice is null
            ? Array.Empty<string>()
            : new[] { rumbleDevice.PortName };
        bool devicesChanged = await _deviceManager.RefreshDevicesAsync(protectedPorts);
        DeviceManager deviceManager = _deviceManager;
        var hydroDevice = deviceManager.GetHydroDevice();
        var windDevice = _deviceManager.GetWindDevice();

        // Each controller is given whatever the device manager now reports, which may be null.
        _hydroController.SetDevice(hydroDevice);
        _windController.SetWindDevice(windDevice);
        // The rumble controller gets the port names from a fresh snapshot of all devices the
        // device manager holds after the scan.
        bool rumbleChanged = await _rumbleController.RefreshDeviceAsync(
                _deviceManager.GetDevicesSnapshot().Select(device => device.Info.PortName));

        // Either source of change is enough: if the scan reports no change but the rumble refresh
        // returns true, DevicesChanged still fires and the method returns true.
        if (devicesChanged || rumbleChanged)
        {
            DevicesChanged?.Invoke();
        }

        return devicesChanged || rumbleChanged;
    }

    public void AllowImmediateRescan()
    {
        ThrowIfDisposed();
        _deviceManager.AllowImmediateRescan();
    }

    public ConnectedDevice? GetHydroDevice()
    {
        ThrowIfDisposed();
        return _deviceManager.GetHydroDevice();
    }

    public ConnectedDevice? GetWindDevice()
    {
        ThrowIfDisposed();
        return _deviceManager.GetWindDevice();
    }

    public List<ConnectedDevice> GetDevicesSnapshot()
    {
        ThrowIfDisposed();
        return _deviceManager.GetDevicesSnapshot();
    }

    // Internal relay
    private void TelemetryManager_TelemetryUpdated(UnifiedTelemetryData data)
    {
        // Wind and then rumble get each update before outside subscribers, all synchronously on
        // the thread that raised the manager's event.
        _windController.UpdateTelemetry(data);
        _rumbleController.UpdateTelemetry(data);
        TelemetryUpdated?.Invoke(data);
    }

    private void TelemetryManager_VisionTelemetryUpdated(VisionTelemetryFrame frame)
    {
        VisionTelemetryUpdated?.Invoke(frame);
    }

    private void TelemetryManager_VisionSessionUpdated(VisionSessionSnapshot session)
    {
        VisionSessionUpdated?.Invoke(session);
    }

    private void WindController_OutputChanged(WindOutput output)
    {
        WindOutputChanged?.Invoke(output);
    }

    private void WindController_StaticWindStateChanged(bool enabled)
    {
        StaticWindStateChanged?.Invoke(enabled);
    }

    /// <summary>
    /// Guards every public call except StartAsync's start sequence and DisposeAsync itself, which
    /// check the flag directly or through this.
    /// </summary>
    private void ThrowIfDisposed()
    {
        if (_isDisposed)
        {
            throw new ObjectDisposedException(nameof(DeviceService));
        }
    }

    // Ordered shutdown of controllers, telemetry, and COM port release
    public async ValueTask DisposeAsync()
    {
        // Repeated calls return at once; the flag is set before any await, so calls that overlap
        // disposal do not shut down twice.
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;
        DebugLogger.Log("Device service stopping.");

        // Handlers are removed first, so nothing is relayed to subscribers while the controllers
        // shut down.
        _telemetryManager.TelemetryUpdated -= TelemetryManager_TelemetryUpdated;
        _telemetryManager.VisionTelemetryUpdated -= TelemetryManager_VisionTelemetryUpdated;
        _telemetryManager.VisionSessionUpdated -= TelemetryManager_VisionSessionUpdated;
        _windController.OutputChanged -= WindController_OutputChanged;
        _windController.StaticWindStateChanged -= WindController_StaticWindStateChanged;
        // Each shutdown step has its own try/catch, so a failure is logged and the steps after it
        // still run.
        try { _windHotkeyService.Dispose(); } catch (Exception ex) { DebugLogger.Log($"Could not dispose Windsimulator hotkeys: {ex.Message}"); }
        try { _hydroController.Dispose(); } catch (Exception ex) { DebugLogger.Log($"Could not dispose Hydro controller: {ex.Message}"); }
        try { await _windController.StopAsync(); } catch (Exception ex) { DebugLogger.Log($"Could not stop wind controller: {ex.Message}"); }
        try { await _rumbleController.DisposeAsync(); } catch (Exception ex) { DebugLogger.Log($"Could not stop Rumble controller: {ex.Message}"); }
        try { await _telemetryManager.DisposeAsync(); } catch (Exception ex) { DebugLogger.Log($"Could not dispose telemetry manager: {ex.Message}"); }
        try { await _globalInputService.DisposeAsync(); } catch (Exception ex) { DebugLogger.Log($"Could not dispose global input service: {ex.Message}"); }
        // These two calls sit outside any try/catch, so an exception here ends DisposeAsync before
        // _isStarted is cleared and the final log line is written.
        _windController.Dispose();
        _deviceManager.Dispose();

        _isStarted = false;
        DebugLogger.Log("Device service stopped.");
    }

}
