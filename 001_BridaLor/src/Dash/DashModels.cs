using System.ComponentModel;
using System.Runtime.CompilerServices;
using BridaLor.Models;

namespace BridaLor.Dash;

/// <summary>
/// One place a dashboard can be shown: the preview window, a VoCore USB screen or a Windows screen.
/// The output combos have no DisplayMemberPath, so ToString gives the label they show.
/// </summary>
public sealed record DashOutputTarget(
    string Id,
    string Label,
    int Width,
    int Height,
    bool IsVoCore,
    string? DevicePath = null,
    DashVoCoreLayout Layout = default,
    uint ScreenCode = 0)
{
    public override string ToString() => Label;
}

/// <summary>
/// The values the dash widgets show, taken from one telemetry frame and the session it belongs to.
/// The default value stands for "no telemetry yet".
/// </summary>
public readonly struct DashTelemetrySnapshot
{
    public bool IsConnected { get; init; }
    public int Gear { get; init; }
    public double Rpm { get; init; }
    public double SpeedKmh { get; init; }
    public double DeltaSeconds { get; init; }
    public double FuelLiters { get; init; }
    /// <summary>0 to 100.</summary>
    public double FuelPercent { get; init; }
    public double CurrentLapSeconds { get; init; }
    public double BestLapSeconds { get; init; }
    public int Position { get; init; }
    public int Lap { get; init; }
    public int Incidents { get; init; }
    public int SessionFlags { get; init; }
    public int CarLeftRight { get; init; }
    public double BrakeBias { get; init; }
    public double TractionControl { get; init; }
    public double AbsSetting { get; init; }
    public double LeftFrontTireTemperature { get; init; }
    public double RightFrontTireTemperature { get; init; }
    public double LeftRearTireTemperature { get; init; }
    public double RightRearTireTemperature { get; init; }
    public double ShiftLightFirstRpm { get; init; }
    public double ShiftRpm { get; init; }
    public double ShiftLightLastRpm { get; init; }
    public double ShiftBlinkRpm { get; init; }
    public double RedlineRpm { get; init; }
    public string SessionType { get; init; }
    public string TrackName { get; init; }
    public DateTime? InGameDateTime { get; init; }
}

/// <summary>
/// One widget on a dashboard page: its kind, place and look. Colours are strings that
/// ColorConverter understands ("#AARRGGBB" or a name). A change raises PropertyChanged, which the
/// placed DashWidgetControl follows.
/// </summary>
public sealed class DashWidgetDefinition : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public DashWidgetKind Kind { get; set => Set(ref field, value); }
    public string Title { get; set => Set(ref field, value); } = string.Empty;
    public double X { get; set => Set(ref field, value); } = 20;
    public double Y { get; set => Set(ref field, value); } = 20;
    public double Width { get; set => Set(ref field, value); } = 220;
    public double Height { get; set => Set(ref field, value); } = 120;
    public double Opacity { get; set => Set(ref field, value); } = 1;
    public double FontSize { get; set => Set(ref field, value); } = 48;
    public bool ShowBackground { get; set => Set(ref field, value); } = true;
    public string Background { get; set => Set(ref field, value); } = "#FF101010";
    public string Foreground { get; set => Set(ref field, value); } = "#FFFFFFFF";
    public string Accent { get; set => Set(ref field, value); } = "#FFFF0000";
    public bool UseBorderRing { get; set => Set(ref field, value); }
    public string RingColor { get; set => Set(ref field, value); } = "#FFFF0000";
    public double RingThickness { get; set => Set(ref field, value); } = 2;
    public double RingCornerRadius { get; set => Set(ref field, value); } = 12;
    public double CornerRadius { get; set => Set(ref field, value); } = 4;
    public DashFuelDisplayUnit FuelDisplayUnit { get; set => Set(ref field, value); }
    public bool TrackMapShowTurnNumbers { get; set => Set(ref field, value); } = true;
    public double TrackMapTurnLabelSize { get; set => Set(ref field, value); } = 18;
    public bool TrackMapTurnNumberBackground { get; set => Set(ref field, value); } = true;
    public int ChatMaxMessages { get; set => Set(ref field, value); } = 8;
    public double ChatMessageSpacing { get; set => Set(ref field, value); } = 4;
    public bool ChatShowTimestamp { get; set => Set(ref field, value); }
    public bool ChatShowPlatform { get; set => Set(ref field, value); } = true;
    public bool ChatShowBadges { get; set => Set(ref field, value); } = true;
    public bool ChatUseAuthorColors { get; set => Set(ref field, value); } = true;
    public string ChatTwitchNameColor { get; set => Set(ref field, value); } = "#FF9147FF";
    public string ChatYouTubeNameColor { get; set => Set(ref field, value); } = "#FFFF0000";
    public DashClockTimeFormat ClockTimeFormat { get; set => Set(ref field, value); }
    public DashClockDateFormat ClockDateFormat { get; set => Set(ref field, value); }
    public bool ClockShowRealTime { get; set => Set(ref field, value); } = true;
    public bool ClockShowInGameTime { get; set => Set(ref field, value); } = true;
    public bool ClockShowRealDate { get; set => Set(ref field, value); }
    public bool ClockShowInGameDate { get; set => Set(ref field, value); }

    private void Set<T>(ref T storage, T value, [CallerMemberName] string name = "")
    {
        if (EqualityComparer<T>.Default.Equals(storage, value)) return;
        storage = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

/// <summary>
/// A page of widgets; a dashboard holds one or more pages and shows one of them at a time.
/// </summary>
public sealed class DashPageDefinition
{
    public string Name { get; set; } = "Page 1";
    public List<DashWidgetDefinition> Widgets { get; set; } = new();
}

public sealed class DashboardDefinition
{
    public string Name { get; set; } = "Dashboard 1";
    public List<DashPageDefinition> Pages { get; set; } = new();
}

/// <summary>
/// What a VoCore screen shows while no dashboard runs on it: a background, an image (the Calnevo
/// logo when ImagePath is empty), a text and a number, placed on an 800 × 480 canvas.
/// </summary>
public sealed class DashIdleScreenSettings
{
    public string Background { get; set; } = "#FF000000";
    public string Foreground { get; set; } = "#FFFFFFFF";
    public bool ShowImage { get; set; } = true;
    public string ImagePath { get; set; } = string.Empty;
    public double ImageX { get; set; } = 200;
    public double ImageY { get; set; } = 140;
    public double ImageWidth { get; set; } = 400;
    public bool ShowText { get; set; }
    public string Text { get; set; } = string.Empty;
    public double TextX { get; set; } = 40;
    public double TextY { get; set; } = 400;
    public double TextFontSize { get; set; } = 28;
    public bool ShowNumber { get; set; }
    public string Number { get; set; } = string.Empty;
    public double NumberX { get; set; } = 660;
    public double NumberY { get; set; } = 360;
    public double NumberFontSize { get; set; } = 64;

    public DashIdleScreenSettings Clone() => (DashIdleScreenSettings)MemberwiseClone();
}

/// <summary>
/// The Dash area's saved settings, stored as ApplicationSettings.Dash.
/// </summary>
public sealed class DashSettings
{
    public string SelectedOutputId { get; set; } = "preview";
    public bool AutoStartOutput { get; set; }
    public List<DashboardDefinition> Dashboards { get; set; } = new();
    public int ActiveDashboardIndex { get; set; }
    public int ActivePageIndex { get; set; }
    public Dictionary<string, DashIdleScreenSettings> IdleScreens { get; set; } = new();
    public Dictionary<DashHotkeyAction, InputBinding> Hotkeys { get; set; } = new();
}
