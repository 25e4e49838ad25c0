/*
 * Holds the inputs to a race-control readiness check, the outcome of each named check, and an
 * aggregate result that counts passed checks and renders them as German status text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalraTor;

/// <summary>
/// Callers that omit the last two values get zero pending steward disconnects and null incidents.
/// </summary>
public sealed record RaceControlReadinessInput(
    IRacingDiagnosticSnapshot IRacing,
    bool TrackMapLoaded,
    bool HasActiveRoomSession,
    bool RoomConnected,
    IReadOnlyCollection<RoomParticipant> RoomParticipants,
    int PendingStewardDisconnects = 0,
    IReadOnlyCollection<IncidentItem>? Incidents = null);

public sealed record RaceControlReadinessCheck(string Name, bool Passed, string Details);

public sealed record RaceControlReadinessResult(DateTime CheckedAt, IReadOnlyList<RaceControlReadinessCheck> Checks)
{
    public int Passed => Checks.Count(check => check.Passed);
    /// <summary>
    /// An empty check list counts as not ready, so zero checks never shows as ready.
    /// </summary>
    public bool IsReady => Checks.Count > 0 && Checks.All(check => check.Passed);

    public string ToDisplayText()
    {
        string headline = IsReady
            ? $"BEREIT FÜR DIE LIVE-ABNAHME · {Passed}/{Checks.Count}"
            : $"NOCH NICHT BEREIT · {Passed}/{Checks.Count}";
        // The text has a headline, a timestamp line, then one "OK" or "FEHLT" line per check, in
        // list order.
        return string.Join(Environment.NewLine, new[]
            {
                headline,
                $"Geprüft: {CheckedAt:dd.MM.yyyy HH:mm:ss}"
            }
            .Concat(Checks.Select(check => $"{(check.Passed ? "OK" : "FEHLT")} · {check.Name} · {check.Details}")));
    }
}
