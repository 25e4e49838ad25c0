/*
 * Holds one telemetry snapshot as an immutable value; every property is nullable and init-only, so
 * anything not set stays null.
 */
using SVappsLAB.iRacingTelemetrySDK.Helpers;

namespace SVappsLAB.iRacingTelemetrySDK;

/// <summary>
/// Generated equality compares arrays by reference, so two snapshots with equal array contents but
/// separate arrays are unequal.
/// </summary>
public record struct TelemetryData
{
    // Session
    public double? SessionTime { get; init; }
    public int? CamCarIdx { get; init; }
    public int? CamGroupNumber { get; init; }
    public int? CamCameraNumber { get; init; }

    #region IRSDK Variables

    /// <summary>
    /// Nothing ties these array lengths together or to CamCarIdx; check bounds before indexing.
    /// </summary>
    public float[]? CarIdxLapDistPct { get; init; }
    public int[]? CarIdxLap { get; init; }
    public int[]? CarIdxPosition { get; init; }
    public int[]? CarIdxClassPosition { get; init; }
    public bool[]? CarIdxOnPitRoad { get; init; }
    public TrackLocation[]? CarIdxTrackSurface { get; init; }
    public float[]? CarIdxLastLapTime { get; init; }
    public float[]? CarIdxBestLapTime { get; init; }
    public float[]? CarIdxF2Time { get; init; }
    public int[]? CarIdxFastRepairsUsed { get; init; }
    public SessionFlags[]? CarIdxSessionFlags { get; init; }
    /// <summary>
    /// Scalar session values; null means not supplied, not zero.
    /// </summary>
    public double? SessionTimeRemain { get; init; }
    public int? SessionLapsRemain { get; init; }
    public SessionState? SessionState { get; init; }
    public SessionFlags? SessionFlags { get; init; }
    public bool? PitsOpen { get; init; }
    public PaceMode? PaceMode { get; init; }
    public bool? IsOnTrack { get; init; }
    public bool? IsReplayPlaying { get; init; }

    #endregion
}
