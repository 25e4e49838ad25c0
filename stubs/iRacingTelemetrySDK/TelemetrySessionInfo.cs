// Stand-in for the SVappsLAB.iRacingTelemetrySDK package (not served): the parts of the
// simulator's session-info document that the project's code reads.
namespace SVappsLAB.iRacingTelemetrySDK;

public class TelemetrySessionInfo
{
    public SessionInfoData? SessionInfo { get; set; }
    public DriverInfoData? DriverInfo { get; set; }
    public WeekendInfoData? WeekendInfo { get; set; }
    public SplitTimeInfoData? SplitTimeInfo { get; set; }
    public CameraInfoData? CameraInfo { get; set; }
}

public class SessionInfoData
{
    public int CurrentSessionNum { get; set; }
    public List<SessionData>? Sessions { get; set; }
}

public class SessionData
{
    public int SessionNum { get; set; }
    public string? SessionType { get; set; }
    public List<ResultPosition>? ResultsPositions { get; set; }
}

/// <summary>Position and ClassPosition count from zero.</summary>
public class ResultPosition
{
    public int CarIdx { get; set; }
    public int Position { get; set; }
    public int ClassPosition { get; set; }
    public float FastestTime { get; set; }
    public float LastTime { get; set; }
}

public class DriverInfoData
{
    public int DriverCarIdx { get; set; }
    public float DriverPitTrkPct { get; set; }
    public float DriverCarSLFirstRPM { get; set; }
    public float DriverCarSLShiftRPM { get; set; }
    public float DriverCarSLLastRPM { get; set; }
    public float DriverCarSLBlinkRPM { get; set; }
    public float DriverCarRedLine { get; set; }
    public List<DriverTire>? DriverTires { get; set; }
    public List<DriverData>? Drivers { get; set; }
}

public class DriverTire
{
    public int TireIndex { get; set; }
    public string TireCompoundType { get; set; } = string.Empty;
}

public class DriverData
{
    public int CarIdx { get; set; }
    public string? UserName { get; set; }
    public string? AbbrevName { get; set; }
    public string? TeamName { get; set; }
    public string? CarNumber { get; set; }
    public int CarClassID { get; set; }
    public string? CarClassShortName { get; set; }
    public int CarClassColor { get; set; }
    public float CarClassEstLapTime { get; set; }
    public int IRating { get; set; }
    public string? LicString { get; set; }
    public string? LicColor { get; set; }
    public int CarIsPaceCar { get; set; }
    public int IsSpectator { get; set; }
    public string? FlairName { get; set; }
    public string? ClubName { get; set; }
    public string? CarScreenName { get; set; }
    public string? CarScreenNameShort { get; set; }
}

public class WeekendInfoData
{
    public int TrackID { get; set; }
    public string? TrackName { get; set; }
    public string? TrackDisplayName { get; set; }
    public string? TrackConfigName { get; set; }
    public int TrackNumTurns { get; set; }
    public string? TrackLength { get; set; }
    public string? TrackPitSpeedLimit { get; set; }
    public int TeamRacing { get; set; }
    public int SessionID { get; set; }
    public int SubSessionID { get; set; }
    public WeekendOptionsData? WeekendOptions { get; set; }
}

public class WeekendOptionsData
{
    public string? IncidentLimit { get; set; }
    public float EarthRotationSpeedupFactor { get; set; }
    public string? TimeOfDay { get; set; }
    public DateTime Date { get; set; }
}

public class SplitTimeInfoData
{
    public List<SectorData>? Sectors { get; set; }
}

public class SectorData
{
    public int SectorNum { get; set; }
    public double SectorStartPct { get; set; }
}

public class CameraInfoData
{
    public List<CameraGroup>? Groups { get; set; }
}

public class CameraGroup
{
    public int GroupNum { get; set; }
    public string? GroupName { get; set; }
    public List<CameraData>? Cameras { get; set; }
}

public class CameraData
{
    public int CameraNum { get; set; }
    public string? CameraName { get; set; }
}
