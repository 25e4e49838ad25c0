/*
 * Defines the overlay's stored settings: a root object with global switches, one shared theme and
 * a list of per-widget settings, plus a helper that orders table columns. Widgets carry nullable
 * style overrides, and GetThemeForWidget lays them over the shared Theme to build a new, fully
 * populated theme for one widget. GetWidget looks a widget up by kind and, when none exists,
 * creates one with a default name and size and appends it, so lookups can grow the Widgets list.
 * The two Apply…Defaults methods are one-shot migrations guarded by their own flags, and each
 * returns true only on the call that actually changed something. VisionTableColumnLayout turns a
 * stored comma-separated column order into a complete, de-duplicated column list.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BridaLor.Vision;

/// <summary>
/// Root settings object; Theme holds the shared style and Widgets the per-widget layout and
/// overrides that are resolved against it.
/// </summary>
public sealed class VisionSettings
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so every freshly constructed settings
    /// object starts with a different key.
    /// </summary>
    public string BrowserSourceKey { get; set; } = Guid.NewGuid().ToString("N");

    public bool BrowserSourceEnabled { get; set; } = true;

    public bool AutoStartWithIRacing { get; set; }

    public bool IsEnabled { get; set; } = true;

    public string ActiveProfileName { get; set; } = "Standard";

    public VisionPerformanceMode PerformanceMode { get; set; } = VisionPerformanceMode.Balanced;

    public bool ClickThroughWhenLocked { get; set; } = true;

    public bool SnapToGrid { get; set; } = true;

    public int GridSize { get; set; } = 8;

    public double FuelReserveLaps { get; set; } = 1;

    /// <summary>
    /// Shared fallback style; any widget style property left null reads its value from here in
    /// GetThemeForWidget.
    /// </summary>
    public VisionThemeSettings Theme { get; set; } = new();

    /// <summary>
    /// Guard flag for ApplyOxaniumDefaults; once true, that method leaves fonts alone on every
    /// later call.
    /// </summary>
    public bool OxaniumDefaultsApplied { get; set; }

    /// <summary>
    /// Guard flag for ApplyNeutralGraphiteDefaults, used the same way as OxaniumDefaultsApplied.
    /// </summary>
    public bool NeutralGraphiteDefaultsApplied { get; set; }

    /// <summary>
    /// A new instance starts with the nine widgets built by CreateDefaultWidgets.
    /// </summary>
    public List<VisionWidgetSettings> Widgets { get; set; } = CreateDefaultWidgets();

    /// <summary>
    /// Returns false and changes nothing if it already ran. Otherwise it writes the font into the
    /// theme and also into every existing widget's FontFamily override. Because the widget value
    /// wins in GetThemeForWidget, a later change to Theme.FontFamily no longer reaches those
    /// widgets until their override is cleared. Widgets added after this call are not touched.
    /// </summary>
    public bool ApplyOxaniumDefaults()
    {
        if (OxaniumDefaultsApplied)
        {
            return false;
        }

        Theme.FontFamily = "Oxanium";
        foreach (var widget in Widgets)
        {
            widget.FontFamily = "Oxanium";
        }

        OxaniumDefaultsApplied = true;
        return true;
    }

    /// <summary>
    /// Swaps a fixed set of old colour values for new ones in the theme and in each widget, then
    /// sets the flag so the swap runs only once. Only exact matches are replaced, so colours a user
    /// picked stay as they are.
    /// </summary>
    public bool ApplyNeutralGraphiteDefaults()
    {
        if (NeutralGraphiteDefaultsApplied)
        {
            return false;
        }

        // The theme and the widget loop below use the same five legacy/replacement pairs, so a
        // change to one mapping has to be made in both places.
        ReplaceLegacyPalette(Theme);
        foreach (var widget in Widgets)
        {
            // A widget override that is null fails the equality test and comes back as null, so
            // unset overrides keep inheriting from the theme.
            widget.BackgroundColor = ReplaceLegacyColor(widget.BackgroundColor, "#E612151B", "#E6161616");
            widget.HeaderBackgroundColor = ReplaceLegacyColor(widget.HeaderBackgroundColor, "#F21D222B", "#F2222222");
            widget.FooterBackgroundColor = ReplaceLegacyColor(widget.FooterBackgroundColor, "#B91D222B", "#B91D1D1D");
            widget.SurfaceColor = ReplaceLegacyColor(widget.SurfaceColor, "#F21D222B", "#F2222222");
            widget.MutedTextColor = ReplaceLegacyColor(widget.MutedTextColor, "#FFA2AAB8", "#FFAAAAAA");
        }

        NeutralGraphiteDefaultsApplied = true;
        return true;
    }

    /// <summary>
    /// Applies the five legacy colour replacements to the shared theme. These replacement values
    /// are the same as the defaults in VisionThemeSettings, so a new theme already has the new
    /// palette.
    /// </summary>
    private static void ReplaceLegacyPalette(VisionThemeSettings theme)
    {
        theme.BackgroundColor = ReplaceLegacyColor(theme.BackgroundColor, "#E612151B", "#E6161616");
        theme.HeaderBackgroundColor = ReplaceLegacyColor(theme.HeaderBackgroundColor, "#F21D222B", "#F2222222");
        theme.FooterBackgroundColor = ReplaceLegacyColor(theme.FooterBackgroundColor, "#B91D222B", "#B91D1D1D");
        theme.SurfaceColor = ReplaceLegacyColor(theme.SurfaceColor, "#F21D222B", "#F2222222");
        theme.MutedTextColor = ReplaceLegacyColor(theme.MutedTextColor, "#FFA2AAB8", "#FFAAAAAA");
    }

    /// <summary>
    /// Compares without regard to case, so "#e612151b" matches "#E612151B" and becomes "#E6161616".
    /// Any other value, including null, is returned unchanged.
    /// </summary>
    private static string ReplaceLegacyColor(string value, string legacy, string replacement) =>
        string.Equals(value, legacy, StringComparison.OrdinalIgnoreCase) ? replacement : value;

    /// <summary>
    /// Returns the first widget of this kind; if there are duplicates, the later ones are never
    /// returned. When none exists, a new widget is created, added to Widgets and returned, so this
    /// call changes the list. It gets the default display name and, unless it is a driver widget,
    /// the class defaults: position 0,0, size 360×260 and disabled.
    /// </summary>
    public VisionWidgetSettings GetWidget(VisionWidgetKind kind)
    {
        var existing = Widgets.FirstOrDefault(widget => widget.Kind == kind);
        if (existing is not null)
        {
            return existing;
        }

        var created = new VisionWidgetSettings
        {
            Kind = kind,
            DisplayName = GetDefaultDisplayName(kind)
        };
        // Driver widgets are placed in a two-column grid by their index in the catalog's Kinds
        // array: the column is index % 2 (480 px apart) and the row is index / 2 (255 px apart).
        // For example, index 3 gives X = 60 + 1*480 = 540 and Y = 60 + 1*255 = 315.
        if (Driver.DriverWidgetCatalog.IsDriverWidget(kind))
        {
            // VisualSpotter and TrafficAlert are the two compact driver widgets at 340×120; every
            // other driver widget gets 460×250.
            created.Width = kind is VisionWidgetKind.VisualSpotter or VisionWidgetKind.TrafficAlert ? 340 : 460;
            created.Height = kind is VisionWidgetKind.VisualSpotter or VisionWidgetKind.TrafficAlert ? 120 : 250;
            var index = Array.IndexOf(Driver.DriverWidgetCatalog.Kinds, kind);
            created.X = 60 + index % 2 * 480;
            created.Y = 60 + index / 2 * 255;
        }

        Widgets.Add(created);
        return created;
    }

    /// <summary>
    /// Builds a new VisionThemeSettings on every call and leaves Theme untouched. Each property
    /// uses the widget's value when it is set and the theme's value when it is null. Because it
    /// goes through GetWidget, asking for a kind with no widget adds one.
    /// </summary>
    public VisionThemeSettings GetThemeForWidget(VisionWidgetKind kind)
    {
        var widget = GetWidget(kind);
        // Opacity works differently from the other properties. A set StyleOpacity is used as it
        // is, with no clamping; otherwise widget.Opacity is multiplied by Theme.Opacity and
        // clamped to 0..1. For example, 0.5 × 0.94 gives 0.47, and 1 × 1.2 is clamped to 1.
        return new VisionThemeSettings
        {
            AccentColor = widget.AccentColor ?? Theme.AccentColor,
            BackgroundColor = widget.BackgroundColor ?? Theme.BackgroundColor,
            HeaderBackgroundColor = widget.HeaderBackgroundColor ?? Theme.HeaderBackgroundColor,
            FooterBackgroundColor = widget.FooterBackgroundColor ?? Theme.FooterBackgroundColor,
            SurfaceColor = widget.SurfaceColor ?? Theme.SurfaceColor,
            TextColor = widget.TextColor ?? Theme.TextColor,
            MutedTextColor = widget.MutedTextColor ?? Theme.MutedTextColor,
            PositiveColor = widget.PositiveColor ?? Theme.PositiveColor,
            NegativeColor = widget.NegativeColor ?? Theme.NegativeColor,
            FontFamily = widget.FontFamily ?? Theme.FontFamily,
            FontScale = widget.FontScale ?? Theme.FontScale,
            SecondaryFontScale = widget.SecondaryFontScale ?? Theme.SecondaryFontScale,
            Opacity = widget.StyleOpacity ?? Math.Clamp(widget.Opacity * Theme.Opacity, 0.0, 1.0),
            CornerRadius = widget.CornerRadius ?? Theme.CornerRadius,
            BorderThickness = widget.BorderThickness ?? Theme.BorderThickness,
            RowHeight = widget.RowHeight ?? Theme.RowHeight,
            RowSpacing = widget.RowSpacing ?? Theme.RowSpacing,
            AnimationsEnabled = widget.AnimationsEnabled ?? Theme.AnimationsEnabled
        };
    }

    /// <summary>
    /// Builds the default widget set; positions and sizes are absolute pixel values. Display names
    /// are the same as those from GetDefaultDisplayName, so a widget created later through
    /// GetWidget gets the same name as its default entry.
    /// </summary>
    private static List<VisionWidgetSettings> CreateDefaultWidgets() =>
    [
        new()
        {
            // Relative is the only default widget with IsEnabled set; the other eight start
            // disabled because of the class default.
            Kind = VisionWidgetKind.Relative,
            DisplayName = "Relative",
            IsEnabled = true,
            X = 1470,
            Y = 320,
            Width = 370,
            Height = 330
        },
        new()
        {
            Kind = VisionWidgetKind.Standings,
            DisplayName = "Standings",
            X = 24,
            Y = 160,
            Width = 650,
            Height = 620,
            VisibleRows = 20
        },
        new()
        {
            Kind = VisionWidgetKind.TrackMap,
            DisplayName = "Streckenkarte",
            X = 1450,
            Y = 24,
            Width = 400,
            Height = 250
        },
        new()
        {
            Kind = VisionWidgetKind.FuelCalculator,
            DisplayName = "Fuelrechner",
            X = 24,
            Y = 820,
            Width = 410,
            Height = 220
        },
        new()
        {
            Kind = VisionWidgetKind.DeltaBar,
            DisplayName = "Delta-Bar",
            X = 760,
            Y = 70,
            Width = 420,
            Height = 92
        },
        new()
        {
            Kind = VisionWidgetKind.Weather,
            DisplayName = "Wetter",
            X = 1450,
            Y = 700,
            Width = 400,
            Height = 230
        },
        new()
        {
            Kind = VisionWidgetKind.IncidentBar,
            DisplayName = "Incident Bar",
            X = 760,
            Y = 175,
            Width = 420,
            Height = 92
        },
        new()
        {
            Kind = VisionWidgetKind.RejoinHelper,
            DisplayName = "Rejoin Helper",
            X = 760,
            Y = 290,
            Width = 420,
            Height = 120
        },
        new()
        {
            Kind = VisionWidgetKind.StreamChat,
            DisplayName = "Stream Chat",
            X = 1440,
            Y = 300,
            Width = 430,
            Height = 520,
            VisibleRows = 12
        }
    ];

    /// <summary>
    /// The named cases are checked before the driver-catalog guard, so they win for any kind they
    /// list. Driver widgets take their name from the catalog, and any remaining kind falls back to
    /// its enum member name.
    /// </summary>
    private static string GetDefaultDisplayName(VisionWidgetKind kind) => kind switch
    {
        VisionWidgetKind.Standings => "Standings",
        VisionWidgetKind.Relative => "Relative",
        VisionWidgetKind.TrackMap => "Streckenkarte",
        VisionWidgetKind.FuelCalculator => "Fuelrechner",
        VisionWidgetKind.DeltaBar => "Delta-Bar",
        VisionWidgetKind.Weather => "Wetter",
        VisionWidgetKind.IncidentBar => "Incident Bar",
        VisionWidgetKind.RejoinHelper => "Rejoin Helper",
        VisionWidgetKind.StreamChat => "Stream Chat",
        VisionWidgetKind.TrackTemperature => "Streckentemperatur",
        VisionWidgetKind.AirTemperature => "Lufttemperatur",
        _ when Driver.DriverWidgetCatalog.IsDriverWidget(kind) => Driver.DriverWidgetCatalog.Name(kind, false),
        _ => kind.ToString()
    };
}

/// <summary>
/// Holds a complete style in which no property is null. It serves both as the shared theme and as
/// the merged result returned by GetThemeForWidget.
/// </summary>
public sealed class VisionThemeSettings
{
    public string AccentColor { get; set; } = "#FFFF0000";

    public string BackgroundColor { get; set; } = "#E6161616";

    public string HeaderBackgroundColor { get; set; } = "#F2222222";

    public string FooterBackgroundColor { get; set; } = "#B91D1D1D";

    public string SurfaceColor { get; set; } = "#F2222222";

    public string TextColor { get; set; } = "#FFF7F8FA";

    public string MutedTextColor { get; set; } = "#FFAAAAAA";

    public string PositiveColor { get; set; } = "#FF4ED69C";

    public string NegativeColor { get; set; } = "#FFFF5C68";

    public string FontFamily { get; set; } = "Oxanium";

    public double FontScale { get; set; } = 1;

    public double SecondaryFontScale { get; set; } = 1;

    /// <summary>
    /// Multiplied by each widget's Opacity when that widget has no StyleOpacity; see
    /// GetThemeForWidget.
    /// </summary>
    public double Opacity { get; set; } = 0.94;

    public double CornerRadius { get; set; } = 14;

    public double BorderThickness { get; set; } = 1;

    public double RowHeight { get; set; } = 38;

    public double RowSpacing { get; set; } = 2;

    public bool AnimationsEnabled { get; set; } = true;
}

/// <summary>
/// Per-widget settings combining position and size, kind-specific options and nullable style
/// overrides. A null override means the widget inherits that value from the shared theme.
/// </summary>
public sealed class VisionWidgetSettings
{
    public VisionWidgetKind Kind { get; set; }

    public string DisplayName { get; set; } = "Overlay";

    /// <summary>
    /// Defaults to false, so widgets created on demand by GetWidget start hidden until they are
    /// enabled.
    /// </summary>
    public bool IsEnabled { get; set; }

    public bool IsPremium { get; set; }

    public double X { get; set; }

    public double Y { get; set; }

    public double Width { get; set; } = 360;

    public double Height { get; set; } = 260;

    public double Scale { get; set; } = 1;

    /// <summary>
    /// Multiplies the theme opacity; it is ignored when StyleOpacity is set.
    /// </summary>
    public double Opacity { get; set; } = 1;

    public int InputHistorySeconds { get; set; } = 10;

    public bool InputShowClutch { get; set; }

    public bool InputShowBars { get; set; } = true;

    public double TrafficWarningSeconds { get; set; } = 8;

    public bool TrafficFasterClassesOnly { get; set; } = true;

    public int PaceLapWindow { get; set; } = 5;

    public bool DriverAutoHide { get; set; }

    public bool LapHistoryIncludeInvalid { get; set; } = true;

    public string DeltaReference { get; set; } = "Best";

    public string[] DashboardFields { get; set; } =
    [
        "Gear",
        "Speed",
        "RPM",
        "BB",
        "TC",
        "ABS"
    ];

    public bool ShowHeader { get; set; } = true;

    public string SeriesLabel { get; set; } = string.Empty;

    public bool ShowBorder { get; set; } = true;

    /// <summary>
    /// This and the following nullable style properties mirror VisionThemeSettings. Null means the
    /// widget inherits, and any value replaces the theme's value for this widget only.
    /// </summary>
    public string? AccentColor { get; set; }

    public string? BackgroundColor { get; set; }

    public string? HeaderBackgroundColor { get; set; }

    public string? FooterBackgroundColor { get; set; }

    public string? SurfaceColor { get; set; }

    public string? TextColor { get; set; }

    public string? MutedTextColor { get; set; }

    public string? PositiveColor { get; set; }

    public string? NegativeColor { get; set; }

    public string? FontFamily { get; set; }

    public double? FontScale { get; set; }

    public double? SecondaryFontScale { get; set; }

    /// <summary>
    /// When set, it replaces the combined widget × theme opacity outright and is not clamped.
    /// </summary>
    public double? StyleOpacity { get; set; }

    public double? CornerRadius { get; set; }

    public double? BorderThickness { get; set; }

    public double? RowHeight { get; set; }

    public double? RowSpacing { get; set; }

    public bool? AnimationsEnabled { get; set; }

    public bool ShowCarNumber { get; set; } = true;

    public bool ShowLicenseClass { get; set; } = true;

    public bool ShowIrating { get; set; } = true;

    public bool ShowFullIRating { get; set; }

    public bool UseWhiteIRatingBackground { get; set; }

    public bool ShowIRatingGain { get; set; }

    public bool ShowCountryFlag { get; set; }

    public bool ShowCarModel { get; set; }

    public bool ShowSafetyRating { get; set; }

    public bool ShowPenaltyStatus { get; set; }

    public bool ShowPositionColumn { get; set; } = true;

    public bool ShowAverageLapColumn { get; set; }

    public bool ShowFastestLapColumn { get; set; } = true;

    public bool ShowLastLapColumn { get; set; } = true;

    public bool ShowGapColumn { get; set; } = true;

    public bool StandingsFocusedLayout { get; set; }

    /// <summary>
    /// Default row count for widgets that do not set their own; among the defaults, Standings sets
    /// 20 and StreamChat sets 12.
    /// </summary>
    public int VisibleRows { get; set; } = 7;

    public bool ShowFullDriverNames { get; set; }

    public bool AlternatingRowsEnabled { get; set; }

    public bool StandingsUseTeamNames { get; set; } = true;

    public string AlternatingRowColor { get; set; } = "#FFFFFFFF";

    public double AlternatingRowOpacity { get; set; } = 0.10;

    public double StandingsPositionColumnWidth { get; set; } = 42;

    public double StandingsCarColumnWidth { get; set; } = 44;

    public double StandingsDriverColumnWidth { get; set; } = 220;

    public double StandingsContentScale { get; set; } = 1;

    public double? StandingsManualHeight { get; set; }

    public double TableCountryColumnWidth { get; set; } = 30;

    public double TableCarLogoColumnWidth { get; set; } = 48;

    public double TableCarLogoSize { get; set; } = 34;

    /// <summary>
    /// A comma-separated column order read by VisionTableColumnLayout.GetOrderedColumns; empty
    /// gives the default order.
    /// </summary>
    public string TableColumnOrder { get; set; } = string.Empty;

    public double TableSafetyRatingColumnWidth { get; set; } = 54;

    public double TablePenaltyColumnWidth { get; set; } = 58;

    public double StandingsIRatingColumnWidth { get; set; } = 58;

    public double IRatingGainColumnWidth { get; set; } = 48;

    public double StandingsFastestColumnWidth { get; set; } = 82;

    public double StandingsLastColumnWidth { get; set; } = 82;

    public double StandingsAverageLapColumnWidth { get; set; } = 82;

    public int StandingsAverageLapWindow { get; set; } = 3;

    public double StandingsGapColumnWidth { get; set; } = 76;

    public int StandingsTopCount { get; set; } = 3;

    public int StandingsCarsAhead { get; set; } = 5;

    public int StandingsCarsBehind { get; set; } = 5;

    public bool StandingsMulticlassEnabled { get; set; }

    /// <summary>
    /// Stored as one comma-separated string of colour values rather than as a list.
    /// </summary>
    public string StandingsClassColors { get; set; } = "#FFFF3D2E,#FF00D084,#FF1E88FF,#FFFFC400,#FFB15CFF,#FF00CDEB";

    public bool RelativeOtherClassColorEnabled { get; set; } = true;

    public string RelativeOtherClassColor { get; set; } = "#FF1E88FF";

    public string RelativeOtherClass2Color { get; set; } = "#FFFFC400";

    public double RelativeOtherClassOpacity { get; set; } = 0.22;

    public int TimingDecimalPlaces { get; set; } = -1;

    public int FastestLapDecimalPlaces { get; set; } = 3;

    public int LastLapDecimalPlaces { get; set; } = 3;

    public int AverageLapDecimalPlaces { get; set; } = 3;

    /// <summary>
    /// Comma-separated keys; the header and footer start with the same order.
    /// </summary>
    public string HeaderInfoOrder { get; set; } = "StrengthOfField,Clock,TrackTemperature,AirTemperature,SessionType,SessionTime,LapCount,Participants";

    public string FooterInfoOrder { get; set; } = "StrengthOfField,Clock,TrackTemperature,AirTemperature,SessionType,SessionTime,LapCount,Participants";

    public VisionInfoFields? HeaderInfoFields { get; set; }

    public VisionInfoFields? FooterInfoFields { get; set; }

    public VisionInfoFields? HeaderInfoIconFields { get; set; }

    public VisionInfoFields? FooterInfoIconFields { get; set; }

    public bool WeatherShowWindDirectionArrow { get; set; } = true;

    public bool WeatherShowPrecipitation { get; set; } = true;

    public bool WeatherShowTrackWetness { get; set; } = true;

    public bool WeatherShowHumidity { get; set; } = true;

    public bool WeatherShowWindSpeed { get; set; } = true;

    public bool WeatherShowWindDirection { get; set; } = true;

    public bool WeatherShowSkyCondition { get; set; } = true;

    public bool WeatherShowTrackTemperature { get; set; } = true;

    public bool WeatherShowAirTemperature { get; set; } = true;

    public string FuelVisibleFields { get; set; } = "CurrentFuel,AveragePerLap,FuelRemaining,RefuelNeeded";

    public string FuelIconFields { get; set; } = string.Empty;

    public string FuelFieldOrder { get; set; } = "CurrentFuel,AveragePerLap,FuelRemaining,RefuelNeeded";

    public bool ShowFuelLevelBar { get; set; } = true;

    public string FuelLevelBarColor { get; set; } = "#FFFF3D2E";

    public double FuelLevelBarHeight { get; set; } = 9;

    public double FuelWarningPercent { get; set; } = 15;

    public double FuelWarningLaps { get; set; } = 2;

    public string FuelWarningColor { get; set; } = "#FFFFC857";

    public string FuelWarningMessage { get; set; } = "LOW FUEL";

    public double FuelWarningX { get; set; } = 760;

    public double FuelWarningY { get; set; } = 120;

    public double FuelWarningWidth { get; set; } = 360;

    public double FuelWarningHeight { get; set; } = 86;

    public string WeatherIconFields { get; set; } = string.Empty;

    public string WeatherFieldOrder { get; set; } = "Precipitation,TrackWetness,Humidity,WindSpeed,WindDirection,SkyCondition,TrackTemperature,AirTemperature";

    public bool DeltaTransparentBackground { get; set; }

    public bool DeltaShowLapTimes { get; set; }

    public bool FuelWarningByPercent { get; set; }

    public bool FuelWarningByLaps { get; set; }

    public bool MetricsVerticalLayout { get; set; }

    public double WindowSkewDegrees { get; set; }

    public bool TrackMapTransparentBackground { get; set; }

    public bool StandingsTransparentBackground { get; set; }

    public double TrackMapRotationDegrees { get; set; }

    public bool TrackMapTurnNumberBackground { get; set; }

    public string TrackMapPlayerMarkerColor { get; set; } = "#FFFF0000";

    public string TrackMapOtherMarkerColor { get; set; } = "#FF20262E";

    public double TrackMapPlayerMarkerSize { get; set; } = 30;

    public double TrackMapOtherMarkerSize { get; set; } = 24;

    public double TrackMapTrackWidth { get; set; } = 7;

    public bool TrackMapShowTurnNumbers { get; set; } = true;

    public double TrackMapTurnLabelSize { get; set; } = 24;

    public bool TrackMapShowPitLane { get; set; } = true;

    public bool TrackMapShowStartFinish { get; set; } = true;

    public StreamChatPlatform ChatPlatform { get; set; }

    public string TwitchChannel { get; set; } = string.Empty;

    public string YouTubeVideoId { get; set; } = string.Empty;

    public string YouTubeChannel { get; set; } = string.Empty;

    public string YouTubeApiKey { get; set; } = string.Empty;

    public int ChatMaximumMessages { get; set; } = 40;

    public bool ChatShowTimestamp { get; set; } = true;

    public bool ChatShowPlatform { get; set; } = true;

    public bool ChatShowBadges { get; set; } = true;

    public bool ChatUseAuthorColors { get; set; } = true;

    public bool ChatClearOnControlExit { get; set; } = true;

    public bool ChatShowStatus { get; set; } = true;

    public double ChatMessageSpacing { get; set; } = 5;

    public bool ChatHideCommands { get; set; }
}

/// <summary>
/// Defines the known table columns for Standings and for all other kinds, and resolves stored
/// column orders and their display labels.
/// </summary>
internal static class VisionTableColumnLayout
{
    /// <summary>
    /// Default column order for every kind other than Standings.
    /// </summary>
    public static readonly string[] RelativeColumns = ["Position", "CarNumber", "Driver", "Country", "CarLogo", "SafetyRating", "Penalty", "IRating", "IRatingGain", "Gap"];

    /// <summary>
    /// Default column order for Standings, which adds the three lap-time columns before Gap.
    /// </summary>
    public static readonly string[] StandingsColumns = ["Position", "CarNumber", "Driver", "Country", "CarLogo", "SafetyRating", "Penalty", "IRating", "IRatingGain", "FastestLap", "LastLap", "AverageLap", "Gap"];

    /// <summary>
    /// Always returns every default column for the kind exactly once, with the stored order first.
    /// Null or empty input gives the plain default order. Unknown keys are dropped, including
    /// columns from the other set, such as "FastestLap" for Relative. Kept entries keep the casing
    /// they had in the stored string.
    /// </summary>
    public static IReadOnlyList<string> GetOrderedColumns(VisionWidgetKind kind, string? serialized)
    {
        var defaults = kind == VisionWidgetKind.Standings ? StandingsColumns : RelativeColumns;
        var known = new HashSet<string>(defaults, StringComparer.OrdinalIgnoreCase);
        // Example for Relative with " gap,Driver,Foo,Driver". Trimmed splitting gives gap, Driver,
        // Foo, Driver. Filtering keeps gap, Driver, Driver, and Distinct leaves gap, Driver. The
        // remaining defaults are then appended in default order.
        var result = (serialized ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(known.Contains)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Compares without regard to case, so a stored "gap" stops the default "Gap" from being
        // added a second time.
        result.AddRange(defaults.Where(key => !result.Contains(key, StringComparer.OrdinalIgnoreCase)));
        return result;
    }

    /// <summary>
    /// Matches keys by exact, case-sensitive comparison and turns each known column into a
    /// "VisionColumn…" localization key. Any other key, including a known column with different
    /// casing, is passed to the localization service unchanged.
    /// </summary>
    public static string GetLabel(string key) => key switch
    {
        "Position" => Services.LocalizationService.Get("VisionColumnPosition"),
        "CarNumber" => Services.LocalizationService.Get("VisionColumnCarNumber"),
        "Driver" => Services.LocalizationService.Get("VisionColumnDriver"),
        "Country" => Services.LocalizationService.Get("VisionColumnCountry"),
        "CarLogo" => Services.LocalizationService.Get("VisionColumnCarLogo"),
        "SafetyRating" => Services.LocalizationService.Get("VisionColumnSafetyRating"),
        "Penalty" => Services.LocalizationService.Get("VisionColumnPenalty"),
        "IRating" => Services.LocalizationService.Get("VisionColumnIRating"),
        "IRatingGain" => Services.LocalizationService.Get("VisionColumnIRatingGain"),
        "FastestLap" => Services.LocalizationService.Get("VisionColumnFastestLap"),
        "LastLap" => Services.LocalizationService.Get("VisionColumnLastLap"),
        "AverageLap" => Services.LocalizationService.Get("VisionColumnAverageLap"),
        "Gap" => Services.LocalizationService.Get("VisionColumnGap"),
        _ => Services.LocalizationService.Get(key)
    };
}
