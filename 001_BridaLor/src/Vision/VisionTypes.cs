/*
 * Declares vision overlay options: the info fields to show, widget kinds, stream chat platforms
 * and performance modes.
 */
using System.Text.Json.Serialization;

namespace BridaLor.Vision;

/// <summary>
/// Each member is its own bit, so several fields combine into one value; for example, Clock |
/// LapCount is 2 + 32 = 34, and None means no field.
/// </summary>
[Flags]
public enum VisionInfoFields
{
    None = 0,
    StrengthOfField = 1 << 0,
    Clock = 1 << 1,
    TrackTemperature = 1 << 2,
    AirTemperature = 1 << 3,
    SessionTime = 1 << 4,
    LapCount = 1 << 5,
    Participants = 1 << 6,
    SessionType = 1 << 7
}

public enum VisionWidgetKind
{
    Standings,
    Relative,
    TrackMap,
    FuelCalculator,
    Weather,
    TrackTemperature,
    AirTemperature,
    DeltaBar,
    IncidentBar,
    RejoinHelper,
    StreamChat,
    VisualSpotter,
    PitHelper,
    DriverInputs,
    TrafficAlert,
    DriverDashboard,
    LapHistory,
    PaceChart,
    DeltaTrace,
    Flag,
    RaceSummary
}

public enum StreamChatPlatform
{
    Twitch,
    YouTube,
    Both
}

public enum VisionPerformanceMode
{
    Eco,
    Balanced,
    Smooth
}
