using System.Text.Json;

namespace DalraTor;

/// <summary>
/// default(PenaltyInstruction) has null strings, not empty ones.
/// </summary>
public readonly record struct PenaltyInstruction(string Command, bool NotificationOnly, string Summary);

public sealed record RaceControlSnapshot(
    bool IsConnected,
    string TrackName,
    string TrackMapKey,
    int TrackTurnCount,
    int SessionNumber,
    double SessionTime,
    double SessionTimeRemaining,
    int SessionLapsRemaining,
    string SessionState,
    string SessionFlags,
    bool PitsOpen,
    string PaceMode,
    IReadOnlyList<RaceCarItem> Cars)
{
    /// <summary>
    /// Init-only extras: Deconstruct omits them, but record equality still compares them.
    /// </summary>
    public string SessionKey { get; init; } = "";
    public string SessionType { get; init; } = "";
    public bool IsOnTrack { get; init; }
    public bool AutomationLive { get; init; }
}
