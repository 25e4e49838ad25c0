using BridaLor.Models;
using BridaLor.Services;
using BridaLor.Settings;
using BridaLor.Vision.Telemetry;

namespace BridaLor.Dash;

/// <summary>
/// The one owner of the Dash area: the dashboards and their pages (saved as ApplicationSettings.Dash),
/// the output targets and the running output, the idle screens, the hotkeys and the telemetry
/// snapshot the widgets show. App creates it once and hands it to the Dash pages. The outputs
/// themselves (windows, VoCore frames) are in DashEngine.Outputs.cs.
/// </summary>
public sealed partial class DashEngine
{
    private readonly SettingsService _settingsService;
    private readonly ApplicationSettings _settings;
    private readonly GlobalInputService _input;
    private VisionSessionSnapshot _session = VisionSessionSnapshot.Empty;
    private bool _hotkeysSuspended;

    public DashEngine(SettingsService settingsService, GlobalInputService input)
    {
        _settingsService = settingsService;
        _input = input;
        _settings = settingsService.Load();
        _settings.Dash ??= new DashSettings();
        if (Settings.Dashboards.Count == 0) Settings.Dashboards.Add(NewDashboard(1));
    }

    /// <summary>
    /// Raised after a change of dashboards, pages, outputs or output state; may come from an input
    /// thread.
    /// </summary>
    public event Action? StateChanged;

    /// <summary>
    /// The OpenStudio hotkey: the host shows the Dash page.
    /// </summary>
    public event Action? OpenStudioRequested;

    public DashSettings Settings => _settings.Dash;

    public IReadOnlyList<DashOutputTarget> OutputTargets { get; private set; } = [];

    public DashTelemetrySnapshot Snapshot { get; private set; }

    /// <summary>
    /// The output the dashboard runs on, or null while the output is off.
    /// </summary>
    public string? RunningOutputId { get; private set; }

    public string LastOutputError { get; private set; } = string.Empty;

    public DashboardDefinition ActiveDashboard =>
        Settings.Dashboards[Math.Clamp(Settings.ActiveDashboardIndex, 0, Settings.Dashboards.Count - 1)];

    public DashPageDefinition ActivePage
    {
        get
        {
            if (ActiveDashboard.Pages.Count == 0) ActiveDashboard.Pages.Add(new DashPageDefinition());
            return ActiveDashboard.Pages[Math.Clamp(Settings.ActivePageIndex, 0, ActiveDashboard.Pages.Count - 1)];
        }
    }

    public bool IsOutputInUse(string id) => RunningOutputId == id;

    public void SaveSettings() => _settingsService.Save(_settings);

    public void SelectDashboard(int index)
    {
        // Indexes wrap around, so "next" on the last dashboard goes back to the first.
        int count = Settings.Dashboards.Count;
        Settings.ActiveDashboardIndex = ((index % count) + count) % count;
        Settings.ActivePageIndex = 0;
        Changed();
    }

    public void SelectPage(int index)
    {
        int count = Math.Max(1, ActiveDashboard.Pages.Count);
        Settings.ActivePageIndex = ((index % count) + count) % count;
        Changed();
    }

    public void AddDashboard()
    {
        Settings.Dashboards.Add(NewDashboard(Settings.Dashboards.Count + 1));
        SelectDashboard(Settings.Dashboards.Count - 1);
    }

    public void RemoveActiveDashboard()
    {
        // The last dashboard stays, so the output always has something to show.
        if (Settings.Dashboards.Count < 2) return;
        Settings.Dashboards.Remove(ActiveDashboard);
        SelectDashboard(Settings.ActiveDashboardIndex);
    }

    public void AddPage()
    {
        ActiveDashboard.Pages.Add(new DashPageDefinition { Name = $"Page {ActiveDashboard.Pages.Count + 1}" });
        SelectPage(ActiveDashboard.Pages.Count - 1);
    }

    public void RemoveActivePage()
    {
        if (ActiveDashboard.Pages.Count < 2) return;
        ActiveDashboard.Pages.Remove(ActivePage);
        SelectPage(Settings.ActivePageIndex);
    }

    public DashWidgetDefinition AddWidget(DashWidgetKind kind)
    {
        DashWidgetDefinition widget = new() { Kind = kind, Title = kind.ToString().ToUpperInvariant() };
        ActivePage.Widgets.Add(widget);
        Changed();
        return widget;
    }

    public void RemoveWidget(DashWidgetDefinition widget)
    {
        ActivePage.Widgets.Remove(widget);
        Changed();
    }

    public void SetAutoStart(bool enabled)
    {
        Settings.AutoStartOutput = enabled;
        SaveSettings();
    }

    public void SelectOutputForSettings(string id)
    {
        Settings.SelectedOutputId = id;
        SaveSettings();
    }

    public DashIdleScreenSettings GetSelectedIdleScreenSettings() =>
        Settings.IdleScreens.TryGetValue(Settings.SelectedOutputId, out var idle) ? idle.Clone() : new DashIdleScreenSettings();

    public void SetSelectedIdleScreenSettings(DashIdleScreenSettings settings)
    {
        Settings.IdleScreens[Settings.SelectedOutputId] = settings.Clone();
        SaveSettings();
    }

    public InputBinding GetBinding(DashHotkeyAction action) =>
        Settings.Hotkeys.TryGetValue(action, out var binding) ? binding : new InputBinding();

    public void SetBinding(DashHotkeyAction action, InputBinding binding)
    {
        Settings.Hotkeys[action] = binding;
        SaveSettings();
    }

    public void ClearBinding(DashHotkeyAction action)
    {
        Settings.Hotkeys.Remove(action);
        SaveSettings();
    }

    public async Task<InputBinding?> CaptureBindingAsync(CancellationToken cancellationToken)
    {
        using InputBindingService capture = new(_input);
        return await capture.WaitForButtonPressAsync(cancellationToken);
    }

    /// <summary>
    /// Held off while a binding is captured, so the pressed key is recorded instead of acting; the
    /// shared input is suspended too, so no other hotkey acts on it either.
    /// </summary>
    public void SuspendHotkeys()
    {
        if (_hotkeysSuspended) return;
        _hotkeysSuspended = true;
        _input.Suspend();
    }

    public void ResumeHotkeys()
    {
        if (!_hotkeysSuspended) return;
        _hotkeysSuspended = false;
        _input.Resume();
    }

    /// <summary>
    /// A key or button was pressed (GlobalInputService.InputPressed, on the UI thread): every
    /// action bound to it runs.
    /// </summary>
    public void HandleInput(InputBinding pressed)
    {
        if (_input.IsSuspended) return;
        foreach (var (action, binding) in Settings.Hotkeys.ToArray())
            if (binding.Matches(pressed)) Execute(action);
    }

    public void Execute(DashHotkeyAction action)
    {
        switch (action)
        {
            case DashHotkeyAction.PreviousPage: SelectPage(Settings.ActivePageIndex - 1); break;
            case DashHotkeyAction.NextPage: SelectPage(Settings.ActivePageIndex + 1); break;
            case DashHotkeyAction.PreviousDashboard: SelectDashboard(Settings.ActiveDashboardIndex - 1); break;
            case DashHotkeyAction.NextDashboard: SelectDashboard(Settings.ActiveDashboardIndex + 1); break;
            case DashHotkeyAction.ToggleOutput: SetOutputEnabled(RunningOutputId is null); break;
            case DashHotkeyAction.OpenStudio: OpenStudioRequested?.Invoke(); break;
        }
    }

    /// <summary>
    /// Turns the dashboard output on (on the selected output) or off.
    /// </summary>
    public void SetOutputEnabled(bool enabled)
    {
        if (RunningOutputId is not null) StopOutput();
        RunningOutputId = null;
        LastOutputError = string.Empty;
        if (enabled)
        {
            string id = Settings.SelectedOutputId;
            string? error = null;
            StartOutput(id, ref error);
            if (error is null) RunningOutputId = id;
            else LastOutputError = error;
        }
        StateChanged?.Invoke();
    }

    public void UpdateSession(VisionSessionSnapshot session) => _session = session;

    public void UpdateTelemetry(VisionTelemetryFrame frame)
    {
        Snapshot = BuildSnapshot(frame, _session);
        OnFrame(frame);
    }

    /// <summary>
    /// The widgets' values from one frame and its session: speed in km/h, fuel in litres and
    /// percent, the player's position, and the in-game clock running from the session's start at
    /// the session's time speed-up.
    /// </summary>
    public static DashTelemetrySnapshot BuildSnapshot(VisionTelemetryFrame frame, VisionSessionSnapshot session) => new()
    {
        IsConnected = frame.IsConnected,
        Gear = frame.Gear ?? 0,
        Rpm = frame.EngineRpm ?? 0,
        SpeedKmh = frame.SpeedMetersPerSecond * 3.6,
        DeltaSeconds = frame.DeltaToSessionBestOk ? frame.DeltaToSessionBest : 0,
        FuelLiters = frame.FuelLevel,
        FuelPercent = frame.FuelLevelPercent * 100,
        CurrentLapSeconds = frame.CurrentLapTime,
        BestLapSeconds = frame.LapBestLapTime,
        Position = frame.OverallPosition is { } positions && frame.PlayerCarIdx >= 0 && frame.PlayerCarIdx < positions.Length
            ? positions[frame.PlayerCarIdx]
            : 0,
        Lap = frame.Lap,
        Incidents = frame.PlayerIncidentCount,
        SessionFlags = frame.SessionFlags,
        CarLeftRight = frame.CarLeftRight,
        BrakeBias = frame.BrakeBias,
        TractionControl = frame.TractionControl,
        AbsSetting = frame.AbsSetting,
        LeftFrontTireTemperature = frame.LeftFrontTireTemperature,
        RightFrontTireTemperature = frame.RightFrontTireTemperature,
        LeftRearTireTemperature = frame.LeftRearTireTemperature,
        RightRearTireTemperature = frame.RightRearTireTemperature,
        ShiftLightFirstRpm = session.ShiftLightFirstRpm,
        ShiftRpm = session.ShiftRpm,
        ShiftLightLastRpm = session.ShiftLightLastRpm,
        ShiftBlinkRpm = session.ShiftLightBlinkRpm,
        RedlineRpm = session.RedlineRpm,
        SessionType = session.SessionType,
        TrackName = session.TrackDisplayName.Length > 0 ? session.TrackDisplayName : session.TrackName,
        InGameDateTime = session.InGameStart?.AddSeconds(frame.SessionTime * session.EarthRotationSpeedup)
    };

    private void Changed()
    {
        SaveSettings();
        ShowActivePage();
        StateChanged?.Invoke();
    }

    private static DashboardDefinition NewDashboard(int number) => new()
    {
        Name = $"Dashboard {number}",
        Pages =
        {
            new DashPageDefinition
            {
                Widgets =
                {
                    new DashWidgetDefinition { Kind = DashWidgetKind.Rpm, Title = "RPM", X = 20, Y = 20, Width = 760, Height = 90 },
                    new DashWidgetDefinition { Kind = DashWidgetKind.Gear, Title = "GEAR", X = 300, Y = 130, Width = 200, Height = 200, FontSize = 140 },
                    new DashWidgetDefinition { Kind = DashWidgetKind.Speed, Title = "SPEED", X = 20, Y = 130, Width = 260, Height = 120 },
                    new DashWidgetDefinition { Kind = DashWidgetKind.Fuel, Title = "FUEL", X = 520, Y = 130, Width = 260, Height = 120 }
                }
            }
        }
    };

    // Implemented by the WPF part; the error is set when the output could not start.
    partial void StartOutput(string id, ref string? error);

    partial void StopOutput();

    partial void ShowActivePage();

    partial void OnFrame(VisionTelemetryFrame frame);
}
