/*
 * Carries one telemetry sample to the overlay calculators and the pit wall. The positional
 * parameters form the core sample, the init-only properties add session and replay context, and
 * the settable properties hold optional extras that can be assigned after the record is built.
 * Copies made with `with` are shallow, so they share the same per-car arrays.
 */
using BridaLor.Pitwall;

namespace BridaLor.Vision.Telemetry;

/// <summary>
/// One telemetry sample for the overlays and the pit wall. The per-car arrays are indexed by car
/// index; temperatures are in °C, times in seconds.
/// </summary>
public sealed record VisionTelemetryFrame(
    bool IsConnected,
    int PlayerCarIdx,
    int CameraCarIdx,
    double SessionTime,
    float[]? CarLapDistancePercent,
    int[]? CarLap,
    int[]? OverallPosition,
    int[]? ClassPosition,
    bool[]? OnPitRoad,
    int[]? CarSessionFlags,
    float[]? EstimatedTrackTime,
    float[]? BestLapTime,
    float[]? LastLapTime,
    float LapBestLapTime,
    float CurrentLapTime,
    float DeltaToSessionBest,
    bool DeltaToSessionBestOk,
    float FuelLevel,
    float FuelLevelPercent,
    float BrakeBias,
    float TractionControl,
    float AbsSetting,
    int CarLeftRight,
    int SessionFlags,
    float LeftFrontTireTemperature,
    float RightFrontTireTemperature,
    float LeftRearTireTemperature,
    float RightRearTireTemperature,
    int Lap,
    int LapCompleted,
    float LapDistancePercent,
    int SessionLapsRemaining,
    double SessionTimeRemaining,
    bool PlayerOnPitRoad,
    bool PlayerIsOnTrack,
    int PlayerTrackLocation,
    int PlayerIncidentCount,
    float AirTemperature,
    float TrackTemperature,
    float RelativeHumidity,
    float Precipitation,
    float WindVelocity,
    float WindDirection,
    string Skies,
    string TrackWetness,
    bool WeatherDeclaredWet,
    double Latitude,
    double Longitude,
    float SpeedMetersPerSecond,
    float YawNorth,
    DateTime TimestampUtc)
{
    /// <summary>
    /// The shared empty frame: not connected, with car indices and PlayerTrackLocation at -1 and
    /// every per-car array null. TractionControl, AbsSetting and the four tire temperatures are
    /// NaN, other numbers are 0, strings are empty and the timestamp is DateTime.MinValue. Its
    /// settable properties can be changed, so callers copy it with `with` before setting them, as
    /// the driver examples do.
    /// </summary>
    public static VisionTelemetryFrame Disconnected { get; } = new(
        false, -1, -1, 0, null, null, null, null, null, null, null, null, null, 0, 0, 0, false,
        0, 0, 0, float.NaN, float.NaN, 0, 0, float.NaN, float.NaN, float.NaN, float.NaN, 0, 0, 0,
        0, 0, false, false, -1, 0, 0, 0, 0, 0, 0, 0, string.Empty, string.Empty, false, 0, 0, 0,
        0, DateTime.MinValue);

    /// <summary>
    /// Defaults to -1 when not set, as do CameraGroup and CameraNumber.
    /// </summary>
    public int SessionNumber { get; init; } = -1;
    public bool IsReplay { get; init; }
    /// <summary>
    /// The replay fields stay null unless they are set.
    /// </summary>
    public double? ReplaySessionTime { get; init; }
    public int? ReplaySessionNumber { get; init; }
    public int? ReplayPlaySpeed { get; init; }
    public bool? ReplaySlowMotion { get; init; }
    public int[]? CarTrackSurface { get; init; }

    /// <summary>
    /// Optional extras that can be set after construction; null means no value.
    /// </summary>
    public PitwallWeatherData? PitwallWeather { get; set; }
    public float? PitwallFuelLitres { get; set; }
    public bool? LocalIsInCar { get; set; }
    public TeamPitSettings? PitSettings { get; set; }
    public float? ThrottleInput { get; set; }
    public float? BrakeInput { get; set; }
    public float? ClutchInput { get; set; }
    public float? SteeringWheelRadians { get; set; }
    public float? EngineRpm { get; set; }
    public int? Gear { get; set; }
    public bool? PitLimiter { get; set; }
    public float? PitwallBrakeBias { get; set; }
    public bool? AbsActive { get; set; }
    public bool? WheelSlipActive { get; set; }
    public int[]? CarBestLapNumber { get; set; }
    public int[]? CarTireCompound { get; set; }
    public int CameraGroup { get; set; } = -1;
    public int CameraNumber { get; set; } = -1;
}
