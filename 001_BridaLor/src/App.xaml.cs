using System.Windows;
using System.Windows.Threading;
using BridaLor.Dash;
using BridaLor.Services;
using BridaLor.Settings;
using BridaLor.Telemetry;
using BridaLor.Vision;
using Calnevo.Localization;

namespace BridaLor;

/// <summary>
/// The start: loads the settings and the language, creates the shared services once and hands them
/// to the main window, which hands them on to the views.
/// </summary>
public partial class App : Application
{
    public SettingsService SettingsService { get; } = new();

    public UpdateService UpdateService { get; private set; } = null!;

    /// <summary>The team planner's way to the Pitwall page.</summary>
    public NavigationService NavigationService { get; } = new(AccountSession.Current);

    /// <summary>
    /// The one DeviceService: it owns the TelemetryManager, the serial devices and the controllers.
    /// </summary>
    public DeviceService DeviceService { get; } = new();

    public TelemetryManager TelemetryManager => DeviceService.Telemetry;

    /// <summary>The Vision overlays, fed by DeviceService's vision events, and their hotkeys.</summary>
    public VisionEngine VisionEngine { get; private set; } = null!;
    public VisionHotkeyService VisionHotkeyService { get; private set; } = null!;

    private readonly DispatcherTimer _deviceRefreshTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private bool _isRefreshingDevices;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var settings = SettingsService.Load();
        LocalizationService.LanguageChanged += (_, _) => ApplyLanguage();
        LocalizationService.CurrentLanguage = settings.Language;
        ApplyLanguage();

        DebugLogger.Log("BridaLor starting.");
        DispatcherUnhandledException += (_, args) => WriteCrash("UI", args.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, args) => WriteCrash("AppDomain", args.ExceptionObject as Exception ?? new Exception(args.ExceptionObject?.ToString()));
        TaskScheduler.UnobservedTaskException += (_, args) => WriteCrash("Task", args.Exception);
        Pitwall.PitwallTeamClient.ServerAddress = settings.TeamServerAddress;
        Vision.Chat.StreamChatClient.TwitchChatAddress = new Uri(settings.TwitchChatAddress);
        Vision.Chat.StreamChatClient.YouTubeApiAddress = new Uri(settings.YouTubeApiAddress);
        Pitwall.PitwallTeamClient.AccountTokenProvider = AccountSession.Current.RelayToken;
        DalraTor.RoomService.AccountTokenProvider = AccountSession.Current.RelayToken;
        UpdateService = new UpdateService(new Uri(settings.UpdateServerAddress));
        // A firmware update flashes over the device's own port, so the hub lets go of it first.
        FirmwareUpdateService.ReleasePortAsync = port =>
        {
            foreach (var device in DeviceService.GetDevicesSnapshot().Where(device => device.Info.PortName == port))
                device.Dispose();
            return Task.CompletedTask;
        };
        VisionEngine = new VisionEngine(SettingsService, DeviceService);
        VisionHotkeyService = new VisionHotkeyService(DeviceService.Input, VisionEngine);
        var dashEngine = new DashEngine(SettingsService, DeviceService.Input);
        DeviceService.VisionSessionUpdated += dashEngine.UpdateSession;
        DeviceService.VisionTelemetryUpdated += dashEngine.UpdateTelemetry;
        dashEngine.Start();
        var mainWindow = new MainWindow(SettingsService, DeviceService, dashEngine);
        AccountSession.Current.OpenAccount = () => mainWindow.Navigate(NavigationPage.Account);
        NavigationService.ShowPitwall = mainWindow.ShowPitwall;
        MainWindow = mainWindow;
        MainWindow.Show();
        // With "overlay startup" on, the overlays open when iRacing connects; otherwise at the start.
        TelemetryManager.ProviderConnectionStateChanged += (_, connected) =>
        {
            if (connected && SettingsService.Load().Vision?.AutoStartWithIRacing == true) Dispatcher.BeginInvoke(VisionEngine.StartEnabledOverlays);
        };
        if (settings.Vision?.AutoStartWithIRacing != true) VisionEngine.StartEnabledOverlays();
        _ = StartDevicesAsync();
    }

    /// <summary>Logs a crash with the Broadcast workspace's emergency save as the recovery.</summary>
    private void WriteCrash(string source, Exception exception)
    {
        string? recovery = null;
        try
        {
            recovery = Dispatcher.CheckAccess()
                ? (MainWindow as MainWindow)?.TryBroadcastEmergencySave()
                : Dispatcher.Invoke(() => (MainWindow as MainWindow)?.TryBroadcastEmergencySave());
        }
        catch (Exception ex) { recovery = "Notsicherung nicht möglich: " + ex.Message; }
        DalraTor.CrashLogService.Write(DalraTor.CrashLogService.DefaultPath, source, exception, recovery);
    }

    private async Task StartDevicesAsync()
    {
        await DeviceService.StartAsync();
        _deviceRefreshTimer.Tick += async (_, _) => await RefreshDevicesAsync();
        _deviceRefreshTimer.Start();
        await RefreshDevicesAsync();
    }

    private async Task RefreshDevicesAsync()
    {
        if (_isRefreshingDevices) return;
        _isRefreshingDevices = true;
        try
        {
            await DeviceService.RefreshDevicesAsync();
        }
        catch (Exception ex)
        {
            DebugLogger.Log($"Device refresh failed: {ex.Message}");
        }
        finally
        {
            _isRefreshingDevices = false;
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _deviceRefreshTimer.Stop();
        VisionHotkeyService?.Dispose();
        VisionEngine?.Dispose();
        // Off the UI thread, so the controllers' awaits do not wait for the blocked dispatcher.
        Task.Run(() => DeviceService.DisposeAsync().AsTask()).Wait(TimeSpan.FromSeconds(5));
        base.OnExit(e);
    }

    /// <summary>
    /// Hands the current language on to the module and to the "Language_*" resources that views
    /// reference dynamically, so both follow a change.
    /// </summary>
    private void ApplyLanguage()
    {
        ModuleLanguage.Instance.SetLanguage(LocalizationService.CurrentLanguage);
        foreach (var key in LocalizationService.Keys)
            Resources["Language_" + key] = LocalizationService.Get(key);
    }
}
