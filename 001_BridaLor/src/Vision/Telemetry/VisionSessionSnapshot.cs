namespace BridaLor.Vision.Telemetry;

/// <summary>
/// What the simulator's session info says about the current session: the drivers by car index,
/// the track and the player's car. Positions in VisionDriverInfo count from one, 0 meaning none.
/// </summary>
public sealed record VisionSessionSnapshot(
    int PlayerCarIdx,
    IReadOnlyDictionary<int, VisionDriverInfo> Drivers,
    bool IsRaceSession,
    double PlayerPitTrackDistancePercent,
    int TrackId,
    string TrackDisplayName,
    string TrackConfigName,
    int ClassificationCount,
    int IncidentLimit,
    string SessionType,
    string TrackName,
    int TurnCount,
    DateTime? InGameStart,
    double EarthRotationSpeedup,
    double ShiftLightFirstRpm,
    double ShiftRpm,
    double ShiftLightLastRpm,
    double ShiftLightBlinkRpm,
    double RedlineRpm,
    bool TeamRacing)
{
    public static VisionSessionSnapshot Empty { get; } = new(
        -1, new Dictionary<int, VisionDriverInfo>(), false, -1, 0, string.Empty, string.Empty, 0, 0,
        string.Empty, string.Empty, 0, null, 1, 0, 0, 0, 0, 0, false);

    public string SessionIdentity { get; init; } = string.Empty;
    public double TrackLengthMeters { get; init; }
    public double? PitSpeedLimitKph { get; init; }
    public double[] SectorStarts { get; init; } = [];
    public IReadOnlyDictionary<int, string> LocalTireCompounds { get; init; } = new Dictionary<int, string>();
    public int SessionNumber { get; init; } = -1;

    /// <summary>Names the track layout, e.g. for learned maps: track id, name and configuration.</summary>
    public string TrackCacheKey => $"{TrackId}|{TrackName}|{TrackConfigName}";
}

/// <summary>One car of the session; CarClassColor is 0xRRGGBB, CountryName is "Flair|Club".</summary>
public sealed record VisionDriverInfo(
    int CarIdx,
    string DisplayName,
    string CarNumber,
    int CarClassId,
    string CarClassName,
    int CarClassColor,
    int IRating,
    string License,
    string LicenseColor,
    int SessionPosition,
    int SessionClassPosition,
    bool IsPaceCar,
    bool IsSpectator,
    double EstimatedLapTimeSeconds,
    double SessionBestLapTimeSeconds,
    double SessionLastLapTimeSeconds,
    string FullName,
    string CountryName,
    string CarModel,
    string TeamName);
