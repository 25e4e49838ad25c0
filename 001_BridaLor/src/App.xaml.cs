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
        LocalizationService.LanguageChanged += (_, _) => ApplyLanguage();
        LocalizationService.CurrentLanguage = settings.Language;
        ApplyLanguage();

        DebugLogger.Log("BridaLor starting.");
        UpdateService = new UpdateService(new Uri(settings.UpdateServerAddress));
        _ = TelemetryManager.StartAsync();
        var mainWindow = new MainWindow(SettingsService, TelemetryManager);
        AccountSession.Current.OpenAccount = () => mainWindow.Navigate(NavigationPage.Account);
        MainWindow = mainWindow;
        MainWindow.Show();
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
