using System.Windows;
using System.Windows.Threading;
using BridaLor.Services;
using BridaLor.Settings;
using BridaLor.Telemetry;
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

    private readonly DispatcherTimer _deviceRefreshTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private bool _isRefreshingDevices;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var settings = SettingsService.Load();
        LocalizationService.LanguageChanged += (_, _) => ModuleLanguage.Instance.SetLanguage(LocalizationService.CurrentLanguage);
        LocalizationService.CurrentLanguage = settings.Language;
        ModuleLanguage.Instance.SetLanguage(LocalizationService.CurrentLanguage);

        DebugLogger.Log("BridaLor starting.");
        UpdateService = new UpdateService(new Uri(settings.UpdateServerAddress));
        var mainWindow = new MainWindow(SettingsService, DeviceService);
        AccountSession.Current.OpenAccount = () => mainWindow.Navigate(NavigationPage.Account);
        MainWindow = mainWindow;
        MainWindow.Show();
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
        // Off the UI thread, so the controllers' awaits do not wait for the blocked dispatcher.
        Task.Run(() => DeviceService.DisposeAsync().AsTask()).Wait(TimeSpan.FromSeconds(5));
        base.OnExit(e);
    }
}
