/*
 * Data handed from the relative calculation to its widget: one snapshot of rows, each describing
 * one car relative to a reference car.
 */
namespace BridaLor.Vision.Relative;

public sealed record RelativeSnapshot(bool IsConnected, bool IsRaceSession, IReadOnlyList<RelativeEntry> Entries, DateTime TimestampUtc)
{
    /// <summary>
    /// Used while disconnected: no rows, and a timestamp of DateTime.MinValue.
    /// </summary>
    public static RelativeSnapshot Disconnected { get; } = new(false, false, [], DateTime.MinValue);
}

/// <summary>
/// One row of the relative: GapSeconds is negative for cars ahead of the reference.
/// </summary>
public sealed record RelativeEntry(
    int CarIdx,
    int OverallPosition,
    int ClassPosition,
    string DriverName,
    string FullDriverName,
    string CarNumber,
    string CarClassName,
    int CarClassColor,
    int ClassColorSlot,
    int IRating,
    int? EstimatedIRatingGain,
    string License,
    string LicenseColor,
    string CountryName,
    string CarModel,
    bool HasPenalty,
    bool IsDisqualified,
    double GapSeconds,
    int LapDifference,
    bool IsReference,
    bool IsPlayer,
    bool IsOnPitRoad,
    bool IsOutLap);
