/*
 * Immutable positional record holding one point-in-time diagnostic view of the simulator
 * connection, session, track, cars, cameras and recent frames.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalraTor;

/// <summary>
/// Record equality compares the list members by reference, so snapshots with equal contents are
/// equal only if they share the same list instances.
/// </summary>
public sealed record IRacingDiagnosticSnapshot(
    DateTime GeneratedAtUtc,
    bool IsConnected,
    DateTime? LastTelemetryUtc,
    double TelemetryAgeSeconds,
    string? SessionKey,
    int SessionNumber,
    string TrackName,
    string TrackMapKey,
    int TrackTurnCount,
    bool IsOnTrack,
    int KnownDriverCount,
    string SessionState,
    double SessionTimeSeconds,
    IReadOnlyList<RaceCarItem> Cars,
    IReadOnlyList<CameraGroupItem> CameraGroups,
    IReadOnlyList<CameraItem> Cameras,
    IReadOnlyList<IRacingDiagnosticFrame> RecentFrames);
