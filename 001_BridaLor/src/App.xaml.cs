using System.Windows;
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
    public TelemetryManager TelemetryManager { get; } = new();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var settings = SettingsService.Load();
        LocalizationService.LanguageChanged += (_, _) => ModuleLanguage.Instance.SetLanguage(LocalizationService.CurrentLanguage);
        LocalizationService.CurrentLanguage = settings.Language;
        ModuleLanguage.Instance.SetLanguage(LocalizationService.CurrentLanguage);

        DebugLogger.Log("BridaLor starting.");
        UpdateService = new UpdateService(new Uri(settings.UpdateServerAddress));
        Pitwall.PitwallTeamClient.ServerAddress = settings.TeamServerAddress;
        _ = TelemetryManager.StartAsync();
        var mainWindow = new MainWindow(SettingsService, TelemetryManager);
        AccountSession.Current.OpenAccount = () => mainWindow.Navigate(NavigationPage.Account);
        MainWindow = mainWindow;
        MainWindow.Show();
    }
}
