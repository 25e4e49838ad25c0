using System.Windows;
using System.Windows.Threading;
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
        Pitwall.PitwallTeamClient.ServerAddress = settings.TeamServerAddress;
        Pitwall.PitwallTeamClient.AccountTokenProvider = AccountSession.Current.RelayToken;
        UpdateService = new UpdateService(new Uri(settings.UpdateServerAddress));
        VisionEngine = new VisionEngine(SettingsService, DeviceService);
        VisionHotkeyService = new VisionHotkeyService(DeviceService.Input, VisionEngine);
        var mainWindow = new MainWindow(SettingsService, DeviceService);
        AccountSession.Current.OpenAccount = () => mainWindow.Navigate(NavigationPage.Account);
        MainWindow = mainWindow;
        MainWindow.Show();
        VisionEngine.StartEnabledOverlays();
        _ = StartDevicesAsync();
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
