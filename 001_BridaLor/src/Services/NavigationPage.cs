/*
 * Lists the pages the app's navigation can switch between.
 */
namespace BridaLor.Services;

public enum NavigationPage
{
    Dashboard,
    Devices,
    Telemetry,
    Vision,
    Dash,
    Broadcast,
    Pitwall,
    DashIdleScreen,
    DashHotkeys,
    Hydro,
    Rumble,
    Wind,
    Account,
    Settings,
    Teams
}
