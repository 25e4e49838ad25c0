/*
 * Drives the overlay windows from live telemetry. Frames and session snapshots arrive through
 * IVisionTelemetryProvider events. Each frame is coalesced and rendered on the UI thread, where
 * the calculators turn it into per-window snapshots and each open window receives the one that
 * fits its type. Windows exist only for widgets enabled in the settings: they are created, placed
 * from their saved bounds and switched between edit and normal mode, and their moves are written
 * back to the settings file. A timer also publishes the visible windows as a JSON scene to the
 * browser source server while a viewer is connected. Construct it on the UI thread, because it
 * captures that thread's dispatcher.
 */
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using BridaLor.Services;
using BridaLor.Settings;
using BridaLor.Vision.Browser;
using BridaLor.Vision.Delta;
using BridaLor.Vision.Driver;
using BridaLor.Vision.Fuel;
using BridaLor.Vision.Overlay;
using BridaLor.Vision.Relative;
using BridaLor.Vision.Standings;
using BridaLor.Vision.Telemetry;
using BridaLor.Vision.TrackMap;
using BridaLor.Vision.Weather;

namespace BridaLor.Vision;

/// <summary>
/// Runs the Vision overlays: takes the frames and session snapshots of the telemetry, builds each
/// overlay's snapshot and updates the open windows on the UI thread; opens, places and closes the
/// windows as the settings say.
/// </summary>
public sealed class VisionEngine : IDisposable
{
    /// <summary>
    /// Kinds that share one window class, which receives the kind in its constructor; CreateWindow
    /// checks these lists only after the kinds that have their own class.
    /// </summary>
    private static readonly VisionWidgetKind[] EnvironmentKinds = [VisionWidgetKind.Weather, VisionWidgetKind.TrackTemperature, VisionWidgetKind.AirTemperature];
    private static readonly VisionWidgetKind[] StatusKinds = [VisionWidgetKind.IncidentBar, VisionWidgetKind.RejoinHelper];
    private readonly SettingsService _settingsService;
    private readonly IVisionTelemetryProvider _telemetry;
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// At most one open window per widget kind. An entry is added only after its window was
    /// created, and it is removed before the window is closed.
    /// </summary>
    private readonly Dictionary<VisionWidgetKind, Window> _windows = [];
    private readonly RelativeCalculator _relative = new();
    private readonly StandingsCalculator _standings = new();
    private readonly FuelCalculator _fuel = new();
    private readonly DeltaCalculator _delta = new();
    private readonly TrackMapCalculator _trackMap = new();
    private readonly DriverTelemetryModel _driver = new();
    /// <summary>
    /// Kept apart from _windows because it has its own placement fields in the fuel widget's
    /// settings. It exists only while a fuel warning mode is on or a test was requested.
    /// </summary>
    private FuelWarningOverlayWindow? _fuelWarning;
    private VisionBrowserServer? _browserServer;
    /// <summary>
    /// A DispatcherTimer ticks on the UI thread, so PublishBrowserScene can read window state
    /// directly; it is started only while the browser server is up.
    /// </summary>
    private readonly DispatcherTimer _browserTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// One SVG writer per widget kind, created on that kind's first publish and reused on later
    /// ticks.
    /// </summary>
    private readonly Dictionary<VisionWidgetKind, VisionSvgWriter> _svgWriters = [];
    private VisionSettings _settings;
    private VisionSessionSnapshot _session = VisionSessionSnapshot.Empty;
    /// <summary>
    /// The newest frame not yet rendered; it is written from the telemetry event and read on the UI
    /// thread.
    /// </summary>
    private VisionTelemetryFrame? _pendingFrame;
    /// <summary>
    /// 1 while an update callback is posted and has not started yet, 0 otherwise; it is switched
    /// with Interlocked so that only one callback waits at a time.
    /// </summary>
    private int _updateQueued;
    /// <summary>
    /// The driver revision whose laps were last saved, so laps are written once per change rather
    /// than on every frame.
    /// </summary>
    private long _savedLapRevision;

    public VisionEngine(SettingsService settingsService, IVisionTelemetryProvider telemetry)
    {
        _settingsService = settingsService;
        _telemetry = telemetry;
        // All UI work is posted to the dispatcher of the constructing thread.
        _dispatcher = Dispatcher.CurrentDispatcher;
        // When the loaded settings have no Vision section, a fresh one is stored into the loaded
        // object; it is not saved here.
        _settings = settingsService.Load().Vision ??= new VisionSettings();
        _telemetry.VisionTelemetryUpdated += Telemetry_FrameUpdated;
        _telemetry.VisionSessionUpdated += Telemetry_SessionUpdated;
        // The tick handler only builds a scene when a viewer is polling.
        _browserTimer.Tick += (_, _) => PublishBrowserScene();
    }

    public event Action? StateChanged;
    public event Action<string>? StreamChatStatusChanged;

    public bool IsEditMode { get; private set; }
    public bool AreAnyOverlaysVisible => _windows.Values.Any(window => window.IsVisible);
    public bool IsBrowserSourceEnabled => _browserServer != null;
    public string StreamChatStatus { get; private set; } = "Chat nicht gestartet";

    public void RefreshSettings()
    {
        // Rereads the settings and reapplies bounds and look to every open window and to the fuel
        // warning. It neither opens nor closes windows; StartEnabledOverlays does that.
        _settings = _settingsService.Load().Vision ??= new VisionSettings();
        foreach (var (kind, window) in _windows)
        {
            Apply(kind, window);
        }

        var fuel = _settings.GetWidget(VisionWidgetKind.FuelCalculator);
        // A zero width or height means the warning was never placed, so it keeps its own size and
        // position.
        if (_fuelWarning != null && fuel.FuelWarningWidth > 0 && fuel.FuelWarningHeight > 0)
        {
            (_fuelWarning.Left, _fuelWarning.Top, _fuelWarning.Width, _fuelWarning.Height) = (fuel.FuelWarningX, fuel.FuelWarningY, fuel.FuelWarningWidth, fuel.FuelWarningHeight);
        }

        // The warning takes the fuel widget's theme.
        _fuelWarning?.ApplySettings(fuel, _settings.GetThemeForWidget(VisionWidgetKind.FuelCalculator));
    }

    /// <summary>Opens the window of each enabled widget and closes those of disabled ones.</summary>
    public void StartEnabledOverlays()
    {
        _settings = _settingsService.Load().Vision ??= new VisionSettings();
        // This also retries the browser server: if the saved flag is on but no server is running,
        // it is started again.
        if (_settings.BrowserSourceEnabled != IsBrowserSourceEnabled) SetBrowserSourceEnabled(_settings.BrowserSourceEnabled);
        foreach (var kind in Enum.GetValues<VisionWidgetKind>())
        {
            // A widget needs both the master switch and its own flag. For example, with IsEnabled
            // false every window is closed.
            bool enabled = _settings.IsEnabled && _settings.GetWidget(kind).IsEnabled;
            if (!enabled)
            {
                Close(kind);
                continue;
            }

            // Windows that are already open are left as they are. CreateWindow returns null for
            // kinds without a window class, and those kinds are skipped.
            if (!_windows.ContainsKey(kind) && CreateWindow(kind) is { } window)
            {
                _windows[kind] = window;
                // Bounds and look are applied before Show so the window appears at its saved
                // place. Edit mode is set after Show so a new window matches the others.
                Apply(kind, window);
                window.Show();
                SetEditMode(window, IsEditMode);
            }
        }

        // The warning window exists only with the master switch on and at least one warning mode,
        // by percent or by laps.
        bool fuelWarning = _settings.IsEnabled && _settings.GetWidget(VisionWidgetKind.FuelCalculator) is { } fuel && (fuel.FuelWarningByPercent || fuel.FuelWarningByLaps);
        if (fuelWarning && _fuelWarning == null)
        {
            _fuelWarning = new FuelWarningOverlayWindow();
            // Its moves are saved the same way as those of the widget windows.
            _fuelWarning.BoundsChanged += SavePlacements;
            // Places and themes the new warning window.
            RefreshSettings();
        }
        else if (!fuelWarning && _fuelWarning != null)
        {
            _fuelWarning.Close();
            _fuelWarning = null;
        }

        StateChanged?.Invoke();
    }

    public void StopAllOverlays()
    {
        // The keys are copied to a list because Close removes entries from _windows during the
        // loop.
        foreach (var kind in _windows.Keys.ToList())
        {
            Close(kind);
        }

        _fuelWarning?.Close();
        _fuelWarning = null;
        StateChanged?.Invoke();
    }

    public void SetEditMode(bool enabled)
    {
        IsEditMode = enabled;
        foreach (var window in _windows.Values)
        {
            SetEditMode(window, enabled);
        }

        _fuelWarning?.SetEditMode(enabled, _settings.GetWidget(VisionWidgetKind.FuelCalculator));
        // Leaving edit mode ends the dragging, so the current bounds are written to disk.
        if (!enabled)
        {
            SavePlacements();
        }

        StateChanged?.Invoke();
    }

    /// <summary>Writes the windows' positions and sizes into the given settings.</summary>
    public void CaptureOverlayPlacements(VisionSettings settings)
    {
        // ActualWidth and ActualHeight are the rendered sizes, so a window sized by its content is
        // saved at the size it shows.
        foreach (var (kind, window) in _windows)
        {
            var widget = settings.GetWidget(kind);
            (widget.X, widget.Y, widget.Width, widget.Height) = (window.Left, window.Top, window.ActualWidth, window.ActualHeight);
        }

        // A hidden warning keeps the bounds it had saved before.
        if (_fuelWarning is { IsVisible: true } warning)
        {
            var fuel = settings.GetWidget(VisionWidgetKind.FuelCalculator);
            (fuel.FuelWarningX, fuel.FuelWarningY, fuel.FuelWarningWidth, fuel.FuelWarningHeight) = (warning.Left, warning.Top, warning.ActualWidth, warning.ActualHeight);
        }
    }

    public void SetBrowserSourceEnabled(bool enabled)
    {
        // The flag is saved to disk and set in memory in one statement so both agree.
        var saved = _settingsService.Load();
        (saved.Vision ??= new VisionSettings()).BrowserSourceEnabled = _settings.BrowserSourceEnabled = enabled;
        _settingsService.Save(saved);
        // Any running server is stopped first, so a call with true restarts it.
        _browserServer?.Dispose();
        _browserServer = null;
        _browserTimer.Stop();
        if (enabled)
        {
            try
            {
                // If the server cannot start, the error is logged and _browserServer stays null.
                // The saved flag then remains on while IsBrowserSourceEnabled reports false, and
                // the next StartEnabledOverlays tries again.
                _browserServer = new VisionBrowserServer(_settings.BrowserSourceKey);
                _browserTimer.Start();
            }
            catch (Exception ex)
            {
                DebugLogger.Log($"[Vision] Browser source could not start: {ex.Message}");
            }
        }

        StateChanged?.Invoke();
    }

    /// <summary>
    /// Without a running server the address is built from the fixed port and the configured key, so
    /// it can be shown before the source is enabled.
    /// </summary>
    public string GetBrowserSourceUrl() => _browserServer?.Url ?? $"http://127.0.0.1:{VisionBrowserServer.Port}/vision/{_settings.BrowserSourceKey}/";

    /// <summary>
    /// Does nothing when the chat window is not open.
    /// </summary>
    public void AddStreamChatDemoMessage(string platform) => (_windows.GetValueOrDefault(VisionWidgetKind.StreamChat) as StreamChatOverlayWindow)?.AddDemoMessage(platform);

    public void ClearStreamChatMessages()
    {
        // An open chat window clears its own list; otherwise only the static stored messages are
        // cleared.
        if (_windows.GetValueOrDefault(VisionWidgetKind.StreamChat) is StreamChatOverlayWindow chat) chat.ClearMessages();
        else StreamChatOverlayWindow.ClearStoredMessages();
    }

    public void TestFuelWarning()
    {
        // Creates the warning window on demand, even when no warning mode is on. RefreshSettings
        // then places and themes it before the test is shown.
        _fuelWarning ??= new FuelWarningOverlayWindow();
        RefreshSettings();
        _fuelWarning.ShowTest(_settings.GetWidget(VisionWidgetKind.FuelCalculator));
    }

    /// <summary>
    /// Posted to the UI thread because the hotkey service calls it from its input handler.
    /// </summary>
    public void DismissFuelWarning() => _dispatcher.BeginInvoke(() => _fuelWarning?.Dismiss());

    public void Dispose()
    {
        // Unsubscribing first keeps new frames from queueing updates against windows that are
        // about to close.
        _telemetry.VisionTelemetryUpdated -= Telemetry_FrameUpdated;
        _telemetry.VisionSessionUpdated -= Telemetry_SessionUpdated;
        StopAllOverlays();
        _browserTimer.Stop();
        _browserServer?.Dispose();
        // Hands the chat widget's clear-on-exit setting to the chat window class as the engine
        // shuts down.
        StreamChatOverlayWindow.ApplyControlExitPolicy(_settings.GetWidget(VisionWidgetKind.StreamChat).ChatClearOnControlExit);
    }

    /// <summary>
    /// While a browser polls the source, each visible overlay is drawn into the scene as SVG at its
    /// screen position; the chat overlay is handed on as its message history, drawn by the page.
    /// </summary>
    private void PublishBrowserScene()
    {
        // Nothing is built while no browser is polling, which keeps the 100 ms ticks cheap when
        // the source is unused.
        if (_browserServer is not { HasViewer: true } server) return;
        var widgets = new List<object>();
        foreach (var (kind, window) in _windows)
        {
            // Hidden windows and windows not yet laid out, with zero size, are left out of the
            // scene.
            if (!window.IsVisible || window.ActualWidth <= 0 || window.ActualHeight <= 0) continue;
            if (window is StreamChatOverlayWindow)
            {
                // The page draws the chat itself from the message history, so only the placement
                // and the messages are sent.
                widgets.Add(new
                {
                    id = kind.ToString(), left = window.Left, top = window.Top, width = window.ActualWidth, height = window.ActualHeight,
                    chat = StreamChatOverlayWindow.BrowserHistory().Select(message => new { platform = message.Platform, author = message.Author, text = message.Text, color = message.Color })
                });
                continue;
            }

            var writer = _svgWriters.TryGetValue(kind, out var existing) ? existing : _svgWriters[kind] = new VisionSvgWriter();
            // Captures the window's drawing and writes it as SVG at its rendered size. The prefix,
            // such as "Relative-", differs per kind.
            var svg = writer.Write(VisionSharedDrawing.Capture(window), kind + "-", window.ActualWidth, window.ActualHeight);
            widgets.Add(new { id = kind.ToString(), left = window.Left, top = window.Top, width = window.ActualWidth, height = window.ActualHeight, svg });
        }

        // The member names of the anonymous objects become the JSON keys, for example
        // {"enabled":true,"widgets":[{"id":"Relative","left":…,"svg":…}]}.
        server.Publish(JsonSerializer.SerializeToUtf8Bytes(new { enabled = _settings.IsEnabled, widgets }));
    }

    private Window? CreateWindow(VisionWidgetKind kind)
    {
        // Arms are tried in order, so a kind with its own window class never reaches the
        // shared-class lists or the driver catalog. Unknown kinds give null.
        Window? window = kind switch
        {
            VisionWidgetKind.Standings => new StandingsOverlayWindow(),
            VisionWidgetKind.Relative => new RelativeOverlayWindow(),
            VisionWidgetKind.TrackMap => new TrackMapOverlayWindow(),
            VisionWidgetKind.FuelCalculator => new FuelOverlayWindow(),
            VisionWidgetKind.DeltaBar => new DeltaOverlayWindow(),
            VisionWidgetKind.StreamChat => new StreamChatOverlayWindow(),
            _ when EnvironmentKinds.Contains(kind) => new EnvironmentOverlayWindow(kind),
            _ when StatusKinds.Contains(kind) => new StatusOverlayWindow(kind),
            _ when DriverWidgetCatalog.IsDriverWidget(kind) => new DriverOverlayWindow(kind),
            _ => null
        };
        // Every window's BoundsChanged saves all placements. The last three window classes pass an
        // argument, which is ignored.
        switch (window)
        {
            case StandingsOverlayWindow w: w.BoundsChanged += SavePlacements; break;
            case RelativeOverlayWindow w: w.BoundsChanged += SavePlacements; break;
            case TrackMapOverlayWindow w: w.BoundsChanged += SavePlacements; break;
            case FuelOverlayWindow w: w.BoundsChanged += SavePlacements; break;
            case DeltaOverlayWindow w: w.BoundsChanged += SavePlacements; break;
            case StreamChatOverlayWindow w:
                w.BoundsChanged += SavePlacements;
                // The chat status is stored for later reads and forwarded to listeners.
                w.StatusChanged += status => { StreamChatStatus = status; StreamChatStatusChanged?.Invoke(status); };
                break;
            case EnvironmentOverlayWindow w: w.BoundsChanged += _ => SavePlacements(); break;
            case StatusOverlayWindow w: w.BoundsChanged += _ => SavePlacements(); break;
            case DriverOverlayWindow w: w.BoundsChanged += _ => SavePlacements(); break;
        }

        return window;
    }

    private void Apply(VisionWidgetKind kind, Window window)
    {
        var widget = _settings.GetWidget(kind);
        // Bounds are applied only when a size was saved; otherwise the window keeps its own
        // default placement.
        if (widget.Width > 0 && widget.Height > 0)
        {
            (window.Left, window.Top, window.Width, window.Height) = (widget.X, widget.Y, widget.Width, widget.Height);
        }

        // Every window receives the full settings object.
        switch (window)
        {
            case StandingsOverlayWindow w: w.ApplySettings(_settings); break;
            case RelativeOverlayWindow w: w.ApplySettings(_settings); break;
            case TrackMapOverlayWindow w: w.ApplySettings(_settings); break;
            case FuelOverlayWindow w: w.ApplySettings(_settings); break;
            case DeltaOverlayWindow w: w.ApplySettings(_settings); break;
            case StreamChatOverlayWindow w: w.ApplySettings(_settings); break;
            case EnvironmentOverlayWindow w: w.ApplySettings(_settings); break;
            case StatusOverlayWindow w: w.ApplySettings(_settings); break;
            case DriverOverlayWindow w: w.ApplySettings(_settings); break;
        }
    }

    /// <summary>
    /// The windows share no common type here, so the call is dispatched per class, and any other
    /// window is ignored.
    /// </summary>
    private static void SetEditMode(Window window, bool enabled)
    {
        switch (window)
        {
            case StandingsOverlayWindow w: w.SetEditMode(enabled); break;
            case RelativeOverlayWindow w: w.SetEditMode(enabled); break;
            case TrackMapOverlayWindow w: w.SetEditMode(enabled); break;
            case FuelOverlayWindow w: w.SetEditMode(enabled); break;
            case DeltaOverlayWindow w: w.SetEditMode(enabled); break;
            case StreamChatOverlayWindow w: w.SetEditMode(enabled); break;
            case EnvironmentOverlayWindow w: w.SetEditMode(enabled); break;
            case StatusOverlayWindow w: w.SetEditMode(enabled); break;
            case DriverOverlayWindow w: w.SetEditMode(enabled); break;
        }
    }

    private void Close(VisionWidgetKind kind)
    {
        // Does nothing when the kind has no open window.
        if (_windows.Remove(kind, out var window))
        {
            window.Close();
        }
    }

    private void SavePlacements()
    {
        // Loads the file afresh and changes only the placement fields, so other settings saved in
        // the meantime are kept.
        var settings = _settingsService.Load();
        CaptureOverlayPlacements(settings.Vision ??= new VisionSettings());
        _settingsService.Save(settings);
    }

    private void Telemetry_SessionUpdated(VisionSessionSnapshot session)
    {
        // Update copies this field once per render, so a single update uses one session snapshot
        // throughout.
        _session = session;
        _relative.UpdateSession(session);
        _standings.UpdateSession(session);
    }

    /// <summary>
    /// Frames arrive on the telemetry thread; only the newest waits for the UI thread, so a busy
    /// UI drops frames instead of queueing them.
    /// </summary>
    private void Telemetry_FrameUpdated(VisionTelemetryFrame frame)
    {
        // The driver model observes every frame, including frames that are never rendered.
        _driver.Observe(frame, _session);
        Volatile.Write(ref _pendingFrame, frame);
        // Exchange returns the old flag. A 0 means no callback is waiting, so one is posted; a 1
        // means the waiting callback will pick up this newer frame. For example, if frames A, B
        // and C arrive before the UI runs, one callback is posted and it renders C.
        if (Interlocked.Exchange(ref _updateQueued, 1) == 0)
        {
            // Background priority lets input and rendering run ahead of the overlay update.
            _dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                // The flag is cleared before the frame is read, so a frame arriving after the read
                // posts a new callback instead of being missed.
                Interlocked.Exchange(ref _updateQueued, 0);
                if (Volatile.Read(ref _pendingFrame) is { } latest) Update(latest);
            });
        }
    }

    private void Update(VisionTelemetryFrame frame)
    {
        var session = _session;
        var sessionInfo = VisionSessionInfo.Create(frame, session);
        // The relative snapshot is computed once and shared by the Relative and status windows.
        var relative = _relative.Calculate(frame, _settings.GetWidget(VisionWidgetKind.Relative).VisibleRows);
        // Ratings of real participants only, without the pace car and spectators; both the fuel
        // and the environment windows use them.
        var iRatings = session.Drivers.Values.Where(driver => !driver.IsPaceCar && !driver.IsSpectator).Select(driver => driver.IRating).ToList();
        // Fuel is computed once for both the fuel window and the warning.
        var fuel = _fuel.Calculate(frame, session, _settings.FuelReserveLaps);
        var driver = _driver.CaptureForRender(true, true);
        // Laps are saved only when the driver model's revision changed and at least one lap
        // exists. The key joins the session identity and the track key with "|", and the track
        // name falls back to TrackName when the display name is empty.
        if (driver.Revision != _savedLapRevision && driver.Laps.Length > 0)
        {
            _savedLapRevision = driver.Revision;
            OverlayWindowManager.SaveLaps($"{session.SessionIdentity}|{session.TrackCacheKey}", session.TrackDisplayName.Length > 0 ? session.TrackDisplayName : session.TrackName, driver.Laps);
        }

        // The stream chat window has no case here, so it receives no telemetry.
        foreach (var window in _windows.Values)
        {
            switch (window)
            {
                case StandingsOverlayWindow w: w.UpdateSnapshot(_standings.Calculate(frame, _settings.GetWidget(VisionWidgetKind.Standings)), _settings, sessionInfo); break;
                case RelativeOverlayWindow w: w.UpdateSnapshot(relative, _settings, sessionInfo); break;
                case TrackMapOverlayWindow w: w.UpdateSnapshot(_trackMap.Calculate(frame, session), _settings); break;
                case FuelOverlayWindow w: w.UpdateSnapshot(fuel, _settings, sessionInfo, iRatings); break;
                case DeltaOverlayWindow w: w.UpdateSnapshot(_delta.Calculate(driver), _settings); break;
                case EnvironmentOverlayWindow w: w.UpdateSnapshot(WeatherCalculator.Calculate(frame), _settings, sessionInfo, iRatings); break;
                case StatusOverlayWindow w: w.Update(frame, session, relative); break;
                case DriverOverlayWindow w: w.Update(driver); break;
            }
        }

        // The warning is updated even while hidden, with the same fuel result the fuel window got.
        _fuelWarning?.UpdateSnapshot(fuel, _settings.GetWidget(VisionWidgetKind.FuelCalculator));
    }
}
