using System.IO;
using System.Windows;
using System.Windows.Controls;
using BridaLor.Dash;
using BridaLor.Models;
using BridaLor.Services;
using BridaLor.Settings;
using BridaLor.Telemetry;
using BridaLor.Views;
using Forms = System.Windows.Forms;

namespace BridaLor;

/// <summary>
/// Navigates over NavigationPage in the Calnevo section and shows TeamShellView in the Team section.
/// Each visit builds the page's view anew, as the views detach their handlers on Unloaded; only the
/// pages that hold connections or a workspace (Pitwall, Broadcast) are created once and kept. A page
/// without a view in the build is left off.
/// </summary>
public partial class MainWindow : Window
{
    private readonly SettingsService _settingsService;
    private readonly Dictionary<NavigationPage, Func<FrameworkElement>> _pageFactories;
    private static readonly NavigationPage[] KeptPages = [NavigationPage.Pitwall, NavigationPage.Broadcast];
    private readonly Dictionary<NavigationPage, FrameworkElement> _pageViews = new();
    private SettingsSection _settingsSection;
    private TeamShellView? _teamShell;
    private Forms.NotifyIcon? _trayIcon;

    public MainWindow(SettingsService settingsService, DeviceService deviceService, DashEngine dashEngine)
    {
        InitializeComponent();
        _settingsService = settingsService;
        _pageFactories = new()
        {
            [NavigationPage.Dashboard] = () => new DashboardView(0, Navigate),
            [NavigationPage.Account] = () => new AccountView(),
            [NavigationPage.Settings] = () => new SettingsView(
                ((App)Application.Current).UpdateService, deviceService,
                ((App)Application.Current).VisionEngine, ((App)Application.Current).VisionHotkeyService, _settingsSection),
            [NavigationPage.Telemetry] = () =>
            {
                var view = new TelemetryView(deviceService.CurrentTelemetry);
                deviceService.TelemetryUpdated += view.UpdateTelemetry;
                view.Unloaded += (_, _) => deviceService.TelemetryUpdated -= view.UpdateTelemetry;
                return view;
            },
            [NavigationPage.Devices] = () => new HomeView(
                deviceService.GetDevicesSnapshot(),
                device => Navigate(device.Info.Device == "HYDRO" ? NavigationPage.Hydro : NavigationPage.Wind),
                deviceService.Rumble.Device,
                () => Navigate(NavigationPage.Rumble)),
            [NavigationPage.Dash] = () => new DashView(dashEngine),
            [NavigationPage.DashIdleScreen] = () => new DashIdleScreenView(dashEngine),
            [NavigationPage.DashHotkeys] = () => new DashHotkeysView(dashEngine),
            [NavigationPage.Wind] = () =>
            {
                var view = new WindView(deviceService.Wind, deviceService.Input, deviceService.WindHotkeys, deviceService.GetWindDevice(), deviceService.CurrentTelemetry);
                Action devicesChanged = () => Dispatcher.BeginInvoke(() => view.SetDevice(deviceService.GetWindDevice()));
                deviceService.TelemetryUpdated += view.UpdateTelemetry;
                deviceService.DevicesChanged += devicesChanged;
                view.Unloaded += (_, _) =>
                {
                    deviceService.TelemetryUpdated -= view.UpdateTelemetry;
                    deviceService.DevicesChanged -= devicesChanged;
                };
                return view;
            },
            [NavigationPage.Hydro] = () => new HydroView(deviceService.Hydro),
            [NavigationPage.Vision] = () => new VisionView(((App)Application.Current).VisionEngine, _settingsService),
            [NavigationPage.Rumble] = () =>
            {
                var view = new RumbleView(deviceService.Rumble);
                Action devicesChanged = () => Dispatcher.BeginInvoke(view.UpdateDevice);
                deviceService.DevicesChanged += devicesChanged;
                view.Unloaded += (_, _) => deviceService.DevicesChanged -= devicesChanged;
                return view;
            },
            [NavigationPage.Pitwall] = () => new PitwallModuleView(deviceService.Telemetry),
            [NavigationPage.Teams] = () => new TeamPlannerView(((App)Application.Current).NavigationService),
            [NavigationPage.Broadcast] = () => new BroadcastModuleView(deviceService.Telemetry,
                Path.Combine(Path.GetDirectoryName(SettingsService.DefaultPath)!, "race-control-layout.json")),
        };
        dashEngine.OpenStudioRequested += () => Navigate(NavigationPage.Dash);

        // The scan runs on App's timer; the Devices page is built anew from each change it finds.
        deviceService.DevicesChanged += () => Dispatcher.BeginInvoke(() =>
        {
            if (CurrentSection == AppSection.Calnevo && CurrentPage == NavigationPage.Devices) Navigate(NavigationPage.Devices);
        });

        foreach (var page in _pageFactories.Keys.OrderBy(page => page))
        {
            var button = new Button { Content = page.ToString(), Tag = page, Style = (Style)FindResource("NavButtonStyle") };
            button.Click += (_, _) => Navigate(page);
            NavigationPanel.Children.Add(button);
        }

        // The Broadcast and Settings pages' sections follow their buttons, each opening the page on
        // that section.
        AddSectionButtons(NavigationPage.Broadcast, ["Broadcast", "RaceControl", "Team"], section =>
        {
            Navigate(NavigationPage.Broadcast);
            (_pageViews.GetValueOrDefault(NavigationPage.Broadcast) as BroadcastModuleView)?.NavigateSection(section);
        });
        AddSectionButtons(NavigationPage.Settings, Enum.GetNames<SettingsSection>(), section =>
        {
            _settingsSection = Enum.Parse<SettingsSection>(section);
            Navigate(NavigationPage.Settings);
            _settingsSection = SettingsSection.General;
        });

        // The language is saved for the next start and set at once; the views follow LanguageChanged.
        LanguageComboBox.SelectedValue = LocalizationService.CurrentLanguage;
        LanguageComboBox.SelectionChanged += (_, _) =>
        {
            var settings = _settingsService.Load();
            settings.Language = (string)LanguageComboBox.SelectedValue;
            _settingsService.Save(settings);
            LocalizationService.CurrentLanguage = settings.Language;
        };

        var lastPage = _settingsService.Load().LastPage;
        Navigate(_pageFactories.ContainsKey(lastPage) ? lastPage : NavigationPage.Dashboard);
    }

    private void AddSectionButtons(NavigationPage page, IEnumerable<string> sections, Action<string> open)
    {
        var index = NavigationPanel.Children.IndexOf(
            NavigationPanel.Children.OfType<Button>().First(button => page.Equals(button.Tag)));
        foreach (var section in sections)
        {
            var button = new Button { Content = "  " + section, Style = (Style)FindResource("NavButtonStyle") };
            button.Click += (_, _) => open(section);
            NavigationPanel.Children.Insert(++index, button);
        }
    }

    public AppSection CurrentSection { get; private set; } = AppSection.Calnevo;

    public NavigationPage CurrentPage { get; private set; } = NavigationPage.Dashboard;

    /// <summary>
    /// Navigates to the Pitwall page and returns its one view; the team planner opens rooms there.
    /// </summary>
    public PitwallModuleView ShowPitwall()
    {
        Navigate(NavigationPage.Pitwall);
        return (PitwallModuleView)_pageViews[NavigationPage.Pitwall];
    }

    /// <summary>The Broadcast workspace's emergency save, when the page has been opened and unlocked.</summary>
    public string? TryBroadcastEmergencySave() =>
        (_pageViews.GetValueOrDefault(NavigationPage.Broadcast) as BroadcastModuleView)?.TryEmergencySave();

    public void Navigate(NavigationPage page)
    {
        if (!_pageFactories.TryGetValue(page, out var factory)) return;
        if (!_pageViews.TryGetValue(page, out var view))
        {
            view = factory();
            if (KeptPages.Contains(page)) _pageViews[page] = view;
        }

        CurrentSection = AppSection.Calnevo;
        CurrentPage = page;
        NavigationPanel.Visibility = Visibility.Visible;
        PageContent.Content = view;

        var settings = _settingsService.Load();
        if (settings.LastPage != page)
        {
            settings.LastPage = page;
            _settingsService.Save(settings);
        }
    }

    public void ShowSection(AppSection section)
    {
        if (section == AppSection.Calnevo)
        {
            Navigate(CurrentPage);
            return;
        }

        CurrentSection = AppSection.Team;
        NavigationPanel.Visibility = Visibility.Collapsed;
        PageContent.Content = _teamShell ??= new TeamShellView();
    }

    private void SectionButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string tag } && Enum.TryParse<AppSection>(tag, out var section))
            ShowSection(section);
    }

    /// <summary>
    /// With MinimizeToTray set, minimising hides the window behind a tray icon; a double click on
    /// the icon brings it back.
    /// </summary>
    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        if (WindowState != WindowState.Minimized || !_settingsService.Load().MinimizeToTray) return;
        if (_trayIcon is null)
        {
            _trayIcon = new Forms.NotifyIcon { Icon = System.Drawing.SystemIcons.Application, Text = Title };
            _trayIcon.DoubleClick += (_, _) =>
            {
                Show();
                WindowState = WindowState.Normal;
                Activate();
                _trayIcon.Visible = false;
            };
        }
        _trayIcon.Visible = true;
        Hide();
    }

    /// <summary>
    /// The Broadcast page's shutdown starts while the owned race-workspace windows are still open, so
    /// it closes them itself and they keep OpenOnStartup for the next start.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        _ = (_pageViews.GetValueOrDefault(NavigationPage.Broadcast) as BroadcastModuleView)?.ShutdownAsync();
    }

    protected override void OnClosed(EventArgs e)
    {
        (PageContent.Content as WindView)?.CommitSettings();
        (_pageViews.GetValueOrDefault(NavigationPage.Pitwall) as PitwallModuleView)?.Shutdown();
        _trayIcon?.Dispose();
        base.OnClosed(e);
    }
}
