// Stand-in for the SVappsLAB.iRacingTelemetrySDK package (not served): the variable names and the
// enums the project's code uses, with the simulator's bit and index values.
namespace SVappsLAB.iRacingTelemetrySDK;

public enum TelemetryVar
{
    Speed, RPM, Gear, Throttle, Brake, Clutch, EngineWarnings, SteeringWheelAngle, BrakeABSactive,
    LatAccel, LongAccel, VertAccel, LFspeed, RFspeed, LRspeed, RRspeed,
    TireLF_RumblePitch, TireRF_RumblePitch, TireLR_RumblePitch, TireRR_RumblePitch, YawRate,
    VelocityY, ShiftGrindRPM, LFshockVel, RFshockVel, LRshockVel, RRshockVel,
    IsOnTrackCar, PlayerCarIdx, CamCarIdx, CamGroupNumber, CamCameraNumber, IsOnTrack,
    SessionTime, SessionNum, IsReplayPlaying, ReplaySessionTime, ReplaySessionNum, ReplayPlaySpeed,
    ReplayPlaySlowMotion, CarIdxTrackSurface, CarIdxLapDistPct, CarIdxLap, CarIdxPosition,
    CarIdxClassPosition, CarIdxOnPitRoad, CarIdxSessionFlags, CarIdxEstTime, CarIdxBestLapTime,
    CarIdxBestLapNum, CarIdxTireCompound, CarIdxLastLapTime, LapBestLapTime, LapCurrentLapTime,
    LapDeltaToSessionBestLap, LapDeltaToSessionBestLap_OK, FuelLevel, FuelLevelPct, PitSvFlags,
    PitSvFuel, dpFuelAutoFillEnabled, dpFuelAutoFillActive, dcBrakeBias, dcTractionControl, dcABS,
    CarLeftRight, SessionFlags,
    LFtempCL, LFtempCM, LFtempCR, RFtempCL, RFtempCM, RFtempCR,
    LRtempCL, LRtempCM, LRtempCR, RRtempCL, RRtempCM, RRtempCR,
    Lap, LapCompleted, LapDistPct, SessionLapsRemain, SessionTimeRemain, OnPitRoad,
    PlayerTrackSurface, PlayerCarMyIncidentCount, PlayerCarTeamIncidentCount, AirTemp, TrackTemp,
    RelativeHumidity, Precipitation, WindVel, WindDir, Skies, TrackWetness, WeatherDeclaredWet,
    Lat, Lon, YawNorth
}

/// <summary>
/// Only the pit-limiter bit is named here, but the simulator's engine-warning value also sets other
/// bits, such as water temperature, oil pressure, stall and rev limiter; a value holding any of
/// them still casts to this enum, yet its ToString gives a plain number.
/// </summary>
[Flags]
public enum EngineWarnings
{
    PitSpeedLimiter = 0x10
}

/// <summary>
/// The simulator's start-hidden bit, 0x10000000, has no name here, so a flags value that carries it
/// formats as a plain number instead of flag names.
/// </summary>
[Flags]
public enum SessionFlags : uint
{
    Checkered = 0x1, White = 0x2, Green = 0x4, Yellow = 0x8, Red = 0x10, Blue = 0x20,
    Debris = 0x40, Crossed = 0x80, YellowWaving = 0x100, OneLapToGreen = 0x200, GreenHeld = 0x400,
    TenToGo = 0x800, FiveToGo = 0x1000, RandomWaving = 0x2000, Caution = 0x4000,
    CautionWaving = 0x8000, Black = 0x10000, Disqualify = 0x20000, Servicible = 0x40000,
    Furled = 0x80000, Repair = 0x100000, ScoringInvalid = 0x200000,
    StartReady = 0x20000000, StartSet = 0x40000000, StartGo = 0x80000000
}

/// <summary>Spotter state: 2 and 5 mark cars on the left, 3 and 6 on the right, 4 both.</summary>
public enum CarLeftRight
{
    Off, Clear, CarLeft, CarRight, CarsLeftAndRight, TwoCarsLeft, TwoCarsRight
}

public enum TrackLocation
{
    NotInWorld = -1, OffTrack, InPitStall, AproachingPits, OnTrack
}

/// <summary>Bits 1, 2, 4 and 8 are the four tyres, 16 is fuel, 64 is the fast repair.</summary>
[Flags]
public enum PitServiceFlags
{
    LFTireChange = 0x1, RFTireChange = 0x2, LRTireChange = 0x4, RRTireChange = 0x8,
    FuelFill = 0x10, WindshieldTearoff = 0x20, FastRepair = 0x40
}

public enum TrackWetness
{
    Unknown, Dry, MostlyDry, VeryLightlyWet, LightlyWet, ModeratelyWet, VeryWet, ExtremelyWet
}

public enum SessionState
{
    Invalid, GetInCar, Warmup, ParadeLaps, Racing, Checkered, CoolDown
}

public enum PaceMode
{
    SingleFileStart, DoubleFileStart, SingleFileRestart, DoubleFileRestart, NotPacing
}
