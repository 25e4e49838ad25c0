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

    /// <summary>
    /// The session the desk works in; the workspace context sets it from SessionKey.
    /// </summary>
    public RaceControlSession? Session { get; init; }

    /// <summary>
    /// Every incident of the session the desk has seen, as the workspace context last pushed them.
    /// </summary>
    public IReadOnlyList<IncidentItem> Incidents { get; init; } = [];
}

public sealed record RaceControlSession(string SessionId);

/// <summary>
/// What the incident desk asks for: incidents with one of <paramref name="Statuses"/> ("OFFEN" for
/// the undecided, "ABGESCHLOSSEN" for the decided) whose car, driver, type or text contains
/// <paramref name="Search"/>.
/// </summary>
public sealed record RaceControlFilters(string? Car, string[]? Statuses, string? Steward, bool IncludeArchived, string Search);
