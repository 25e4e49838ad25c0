/*
 * Collects telemetry from the registered providers, of which the constructor adds only the iRacing
 * one, and republishes it through one set of events and properties. Provider events update
 * CurrentData and a lock-guarded cache of the latest vision frame and session, which CaptureVision
 * reads as a pair. Pitwall calls go to the first iRacing provider in the list, or return a fixed
 * fallback when there is none. StartAsync starts providers with a shared cancellation token,
 * StopAsync cancels and stops them and resets the cached state, and DisposeAsync stops,
 * unsubscribes and disposes them, after which the list is empty.
 */
using BridaLor.Vision.Telemetry;
using BridaLor.Pitwall;
using BridaLor.Services;
using BridaLor.Telemetry.Providers;

namespace BridaLor.Telemetry;

/// <summary>
/// Central coordinator for all telemetry providers.
/// The UI listens to this class instead of talking directly to
/// a specific sim title such as iRacing.
/// </summary>
public sealed class TelemetryManager : IAsyncDisposable
{
    /// <summary>
    /// Filled only by RegisterProvider in the constructor. Its order decides which iRacing provider
    /// the pitwall methods reach, because each returns from the first match.
    /// </summary>
    private readonly List<ITelemetryProvider> _providers = new();
    /// <summary>
    /// Guards _visionSession and _visionFrame so that CaptureVision never returns a session and a
    /// frame from different writes.
    /// </summary>
    private readonly object _visionSnapshotLock = new();
    /// <summary>
    /// Created by StartAsync, then cancelled, disposed and set back to null by StopAsync. It is
    /// null whenever the manager is not started.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;

    private bool _isStarted;
    private bool _isDisposed;
    /// <summary>
    /// Counts callers that asked for high-rate pitwall telemetry. The rate stays high while the
    /// count is above zero.
    /// </summary>
    private int _highRateConsumers;
    private VisionSessionSnapshot _visionSession = VisionSessionSnapshot.Empty;
    private VisionTelemetryFrame _visionFrame = VisionTelemetryFrame.Disconnected;

    public UnifiedTelemetryData CurrentData
    {
        get;
        private set;
    } = UnifiedTelemetryData.Disconnected(string.Empty);

    public event Action<UnifiedTelemetryData>? TelemetryUpdated;
    public event Action<string, bool>? ProviderConnectionStateChanged;
    public event Action<VisionTelemetryFrame>? VisionTelemetryUpdated;
    public event Action<VisionSessionSnapshot>? VisionSessionUpdated;

    public TelemetryManager()
    {
        RegisterProvider(new IRacingTelemetryProvider());
    }

    private void RegisterProvider(ITelemetryProvider provider)
    {
        // Pitwall frames from iRacing only overwrite the cached frame and raise no event of their
        // own.
        if (provider is IRacingTelemetryProvider iRacingProvider)
        {
            iRacingProvider.PitwallTelemetryUpdated += CachePitwallFrame;
        }

        provider.TelemetryUpdated += Provider_TelemetryUpdated;

        // The lambda captures the provider so that the handler can report its GameName.
        provider.ConnectionStateChanged += (isConnected) =>
        {
            Provider_ConnectionStateChanged(provider, isConnected);
        };

        // If a provider delivers both pitwall and vision frames, both handlers write _visionFrame
        // and the latest write wins.
        if (provider is IVisionTelemetryProvider visionProvider)
        {
            visionProvider.VisionTelemetryUpdated += VisionProvider_TelemetryUpdated;
            visionProvider.VisionSessionUpdated += VisionProvider_SessionUpdated;
        }

        _providers.Add(provider);
    }

    private void CachePitwallFrame(VisionTelemetryFrame frame)
    {
        lock (_visionSnapshotLock) _visionFrame = frame;
    }

    public void SetPitwallHighRate(bool enabled)
    {
        // With two callers enabling, the count goes 0→2. One disabling leaves it at 1, so the rate
        // stays high. A second disable gives 0 and turns it off. Any further disable stays clamped
        // at 0.
        _highRateConsumers = Math.Max(0, _highRateConsumers + (enabled ? 1 : -1));
        foreach (var provider in _providers)
            if (provider is IRacingTelemetryProvider iRacing)
                iRacing.PitwallHighRateEnabled = _highRateConsumers > 0;
    }

    public (VisionSessionSnapshot Session, VisionTelemetryFrame Frame) CaptureVision()
    {
        // The tuple is built inside the lock, so both fields come from the same moment.
        lock (_visionSnapshotLock) return (_visionSession, _visionFrame);
    }

    public string SwitchPitwallCamera(int carIdx, string? number, string session)
    {
        foreach (var provider in _providers)
            if (provider is IRacingTelemetryProvider iRacing)
                return iRacing.SwitchPitwallCamera(carIdx, number, session);
        // Reached whenever the list holds no iRacing provider, for example after DisposeAsync has
        // cleared it. This happens regardless of any actual connection state.
        return "iRacing ist nicht verbunden.";
    }

    public string ApplyPitwallPitCommand(TeamPitRequest request)
    {
        foreach (var provider in _providers)
            if (provider is IRacingTelemetryProvider iRacing)
                return iRacing.ApplyPitwallPitCommand(request);
        // Same fallback rule as the other pitwall methods, but it returns the status word
        // "rejected" instead of a message.
        return "rejected";
    }

    public string ReplayPitwallEvent(PitwallEvent entry)
    {
        foreach (var provider in _providers)
            if (provider is IRacingTelemetryProvider iRacing)
                return iRacing.ReplayPitwallEvent(entry);
        return "iRacing ist nicht verbunden.";
    }

    public PitwallCameraChoice[] CapturePitwallCameras()
    {
        foreach (var provider in _providers)
            if (provider is IRacingTelemetryProvider iRacing)
                return iRacing.CapturePitwallCameras();
        // With no iRacing provider, callers get an empty array rather than null.
        return [];
    }

    public string ControlPitwallCamera(string action, string session, int group = -1, int camera = -1)
    {
        foreach (var provider in _providers)
            if (provider is IRacingTelemetryProvider iRacing)
                return iRacing.ControlPitwallCamera(action, session, group, camera);
        return "iRacing ist nicht verbunden.";
    }

    public string ReturnPitwallLive(string session)
    {
        foreach (var provider in _providers)
            if (provider is IRacingTelemetryProvider iRacing)
                return iRacing.ReturnPitwallLive(session);
        return "iRacing ist nicht verbunden.";
    }

    /// <summary>
    /// Starts every registered telemetry provider.
    /// A failing provider should not cancel the complete startup process.
    /// </summary>
    public async Task StartAsync()
    {
        if (_isDisposed)
        {
            throw new ObjectDisposedException(nameof(TelemetryManager));
        }

        // A repeated call returns without starting providers a second time.
        if (_isStarted)
        {
            return;
        }

        // The flag is set before the first await, so a call made while providers are still
        // starting returns early.
        _isStarted = true;
        _cancellationTokenSource = new CancellationTokenSource();

        DebugLogger.Log("Telemetry manager starting.");

        // Providers start one after another. A failure is logged and the loop goes on to the next.
        // _isStarted stays true even if every provider fails.
        foreach (var provider in _providers)
        {
            try
            {
                await provider.StartAsync(_cancellationTokenSource.Token);
                DebugLogger.Log($"Telemetry provider started: {provider.GameName}.");
            }
            catch (Exception exception)
            {
                DebugLogger.Log($"Could not start telemetry provider {provider.GameName}: {exception.Message}");
            }
        }

        DebugLogger.Log("Telemetry manager started.");
    }

    private void Provider_TelemetryUpdated(UnifiedTelemetryData data)
    {
        // Any connected frame replaces CurrentData, whichever game it comes from.
        if (data.IsConnected)
        {
            CurrentData = data;
            TelemetryUpdated?.Invoke(data);
            return;
        }

        // A disconnected frame only counts when it comes from the game currently shown. A
        // disconnect from any other game is ignored, so it cannot blank a live display.
        if (CurrentData.GameName.Equals(
            data.GameName,
            StringComparison.OrdinalIgnoreCase))
        {
            // Builds a fresh record that keeps the game name but resets speed, RPM and gear to
            // zero.
            CurrentData = UnifiedTelemetryData.Disconnected(data.GameName);
            TelemetryUpdated?.Invoke(CurrentData);
        }
    }

    private void Provider_ConnectionStateChanged(
        ITelemetryProvider provider,
        bool isConnected)
    {
        ProviderConnectionStateChanged?.Invoke(provider.GameName, isConnected);

        DebugLogger.Log(
            isConnected
                ? $"{provider.GameName} connected."
                : $"{provider.GameName} disconnected.");
    }

    public string ActiveGameName
        => CurrentData.IsConnected ? CurrentData.GameName : string.Empty;

    public bool IsConnected
        => CurrentData.IsConnected;

    /// <summary>
    /// A disconnected frame also clears the session, so CaptureVision never pairs a stale session
    /// with a disconnected frame.
    /// </summary>
    private void VisionProvider_TelemetryUpdated(VisionTelemetryFrame frame)
    {
        lock (_visionSnapshotLock)
        {
            _visionFrame = frame;
            if (!frame.IsConnected) _visionSession = VisionSessionSnapshot.Empty;
        }
        // Handlers run after the lock is released.
        VisionTelemetryUpdated?.Invoke(frame);
    }

    private void VisionProvider_SessionUpdated(VisionSessionSnapshot session)
    {
        lock (_visionSnapshotLock) _visionSession = session;
        VisionSessionUpdated?.Invoke(session);
    }

    public async Task StopAsync()
    {
        // Calling this without a prior StartAsync, or calling it twice, does nothing.
        if (!_isStarted)
        {
            return;
        }

        DebugLogger.Log("Telemetry manager stopping.");
        // Cleared early so that a later StartAsync can create a new token source.
        _isStarted = false;

        lock (_visionSnapshotLock)
        {
            _visionFrame = VisionTelemetryFrame.Disconnected;
            _visionSession = VisionSessionSnapshot.Empty;
        }

        if (_cancellationTokenSource is not null)
        {
            try
            {
                // Cancelled before the providers are stopped, so anything watching the token is
                // signalled first. Exceptions from Cancel are swallowed.
                _cancellationTokenSource.Cancel();
            }
            catch
            {
            }
        }

        // Stopped one after another. A failing provider is logged and does not prevent the rest
        // from stopping.
        foreach (var provider in _providers)
        {
            try
            {
                await provider.StopAsync();
            }
            catch (Exception exception)
            {
                DebugLogger.Log($"Could not stop telemetry provider {provider.GameName}: {exception.Message}");
            }
        }

        // Disposed only after every provider has been stopped, so no provider is awaited on a
        // disposed token.
        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = null;

        // Publishes an empty disconnected record so listeners clear their displays.
        CurrentData = UnifiedTelemetryData.Disconnected(string.Empty);
        TelemetryUpdated?.Invoke(CurrentData);

        DebugLogger.Log("Telemetry manager stopped.");
    }

    public async ValueTask DisposeAsync()
    {
        if (_isDisposed)
        {
            return;
        }

        // Set before awaiting StopAsync, so a second call returns at once and StartAsync throws
        // from then on.
        _isDisposed = true;

        await StopAsync();

        // Each provider is unsubscribed from the manager's handlers before it is disposed.
        foreach (var provider in _providers)
        {
            if (provider is IVisionTelemetryProvider visionProvider)
            {
                visionProvider.VisionTelemetryUpdated -= VisionProvider_TelemetryUpdated;
                visionProvider.VisionSessionUpdated -= VisionProvider_SessionUpdated;
            }
            provider.TelemetryUpdated -= Provider_TelemetryUpdated;

            if (provider is IRacingTelemetryProvider iRacingProvider)
            {
                iRacingProvider.PitwallTelemetryUpdated -= CachePitwallFrame;
            }

            await provider.DisposeAsync();
        }

        // After this, pitwall methods return their fallbacks and SetPitwallHighRate changes
        // nothing.
        _providers.Clear();
    }
}

/// <summary>
/// Normalized telemetry shared by the telemetry providers.
/// </summary>
public sealed class UnifiedTelemetryData
{
    /// <summary>
    /// All properties are init-only, so a published record cannot change after it is built.
    /// </summary>
    public string GameName { get; init; } = string.Empty;

    public bool IsConnected { get; init; }
    public bool IsOnTrack { get; init; }

    public double SpeedKmh { get; init; }
    public double Rpm { get; init; }
    public int Gear { get; init; }

    public double Throttle { get; init; }
    public double Brake { get; init; }
    public bool AbsActive { get; init; }

    public double LateralAcceleration { get; init; }
    public double LongitudinalAcceleration { get; init; }
    public double VerticalAcceleration { get; init; }

    public double LeftFrontWheelSpeed { get; init; }
    public double RightFrontWheelSpeed { get; init; }
    public double LeftRearWheelSpeed { get; init; }
    public double RightRearWheelSpeed { get; init; }

    public double LeftFrontRumblePitch { get; init; }
    public double RightFrontRumblePitch { get; init; }
    public double LeftRearRumblePitch { get; init; }
    public double RightRearRumblePitch { get; init; }

    public double YawRate { get; init; }
    public double LateralVelocity { get; init; }
    
    public double ShiftGrindRpm { get; init; }

    public double LeftFrontShockVelocity { get; init; }
    public double RightFrontShockVelocity { get; init; }
    public double LeftRearShockVelocity { get; init; }
    public double RightRearShockVelocity { get; init; }

    /// <summary>
    /// Stamped at construction unless the creator sets it.
    /// </summary>
    public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Fields not listed keep their defaults of zero or false, so a disconnected record carries no
    /// stale readings.
    /// </summary>
    public static UnifiedTelemetryData Disconnected(string gameName = "") => new()
    {
        GameName = gameName,
        IsConnected = false,
        IsOnTrack = false,
        SpeedKmh = 0.0,
        Rpm = 0.0,
        Gear = 0,
        TimestampUtc = DateTime.UtcNow
    };
}
