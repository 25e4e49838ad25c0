/*
 * Declares the option sets of the dash: the widgets it can show, screen layouts, hotkey actions,
 * and the display formats for fuel, time and date.
 */
namespace BridaLor.Dash;

public enum DashWidgetKind
{
    Gear,
    Rpm,
    Speed,
    Delta,
    Fuel,
    LapTimes,
    Position,
    Session,
    Flags,
    Radar,
    Tires,
    Brakes,
    Controls,
    TractionControl,
    Abs,
    Incidents,
    TrackMap,
    Chat,
    Clock
}

public enum DashVoCoreLayout
{
    None,
    PortraitController,
    LandscapeController,
    BillboardMirror,
    StandardWidescreen
}

public enum DashHotkeyAction
{
    PreviousPage,
    NextPage,
    PreviousDashboard,
    NextDashboard,
    ToggleOutput,
    OpenStudio
}

public enum DashFuelDisplayUnit
{
    Percent,
    Liters
}

public enum DashClockTimeFormat
{
    TwentyFourHour,
    TwelveHour
}

/// <summary>
/// Sets the order in which the day, month and year parts of a shown date appear.
/// </summary>
public enum DashClockDateFormat
{
    DayMonthYear,
    MonthDayYear,
    YearMonthDay
}
