/*
 * Decides whether a race-control station is ready to run by turning an iRacing snapshot, the
 * production room's members and the open incidents into a fixed list of named pass/fail checks,
 * each with German detail text. When no room session is active, every room-related check passes
 * and reports single-seat or local operation. The role helpers classify free-text role names by
 * case-insensitive substring, and the steward-assignment check uses them to decide which present
 * members count as stewards.
 */
namespace DalraTor;

public static class RaceControlReadinessPolicy
{
    /// <summary>
    /// Builds eleven checks in a fixed order and stamps the result with checkedAt, or with local
    /// DateTime.Now when none is given.
    /// </summary>
    public static RaceControlReadinessResult Evaluate(
        RaceControlReadinessInput input,
        DateTime? checkedAt = null)
    {
        ArgumentNullException.ThrowIfNull(input);
        // The snapshot is read by nearly every check, so a missing snapshot fails fast here.
        ArgumentNullException.ThrowIfNull(input.IRacing);

        var snapshot = input.IRacing;
        // Telemetry is current only while connected and between 0 and 2 seconds old inclusive; an
        // age of 2.5 s, or a negative age, fails.
        var telemetryCurrent = snapshot.IsConnected
            && snapshot.TelemetryAgeSeconds is >= 0 and <= 2;
        var roomActive = input.HasActiveRoomSession;

        // Copying to an array lets the members be enumerated repeatedly, and a null list counts as
        // an empty room.
        var members = input.RoomParticipants?.ToArray() ?? [];
        // A host is chosen only when exactly one member is both marked as host and connected; two
        // connected hosts give null, which fails the host and remote-command checks.
        var singleIracingHost = members.Count(member => member.IsIRacingHost && member.IRacingConnected) == 1
            ? members.Single(member => member.IsIRacingHost && member.IRacingConnected)
            : null;
        var hostPresent = !roomActive || singleIracingHost is not null;
        // Unlike the host, the decision authority is counted regardless of connection state.
        var singleDecisionAuthority = !roomActive
            || members.Count(member => member.IsDecisionAuthority) == 1;
        // Comparing with true turns a missing host into false instead of null.
        var remoteCommandReady = !roomActive || singleIracingHost?.RemoteCommandsEnabled == true;
        // Counts incidents that are neither closed nor decided, have an assignee, and match no
        // present member with a steward role; an incident assigned to a steward who has left the
        // room counts as 1.
        var openAssignments = roomActive
            ? (input.Incidents ?? [])
                .Count(incident =>
                    incident.Status is not ("GESCHLOSSEN" or "ENTSCHIEDEN")
                    && !IncidentAssignmentPolicy.IsUnassigned(incident.AssignedTo)
                    && !members.Any(member =>
                        RaceControlRolePolicy.IsSteward(member.Role)
                        && StewardAssignmentPolicy.Matches(incident.AssignedTo, member.Name)))
            : 0;
        // Both pending steward disconnects and orphaned assignments must be zero for this check to
        // pass.
        var stewardContinuityReady =
            !roomActive
            || (input.PendingStewardDisconnects == 0 && openAssignments == 0);

        // The detail texts for the command computer and the decision authority only read names
        // when their checks pass, so the null-forgiving access and Single each see exactly one
        // candidate.
        var checks = new[]
        {
            new RaceControlReadinessCheck(
                "LIVE-TELEMETRIE",
                telemetryCurrent,
                telemetryCurrent
                    ? $"Alter {snapshot.TelemetryAgeSeconds:0.0} s"
                    : snapshot.LastTelemetryUtc is null
                        ? "keine Telemetrie empfangen"
                        : $"letzte Daten vor {snapshot.TelemetryAgeSeconds:0.0} s"),
            new RaceControlReadinessCheck(
                "SESSION",
                !string.IsNullOrWhiteSpace(snapshot.SessionKey)
                    && snapshot.SessionNumber >= 0,
                string.IsNullOrWhiteSpace(snapshot.SessionKey)
                    ? "keine eindeutige Session geladen"
                    : $"Session {snapshot.SessionNumber} · {snapshot.SessionKey}"),
            new RaceControlReadinessCheck(
                "FAHRERDATEN",
                snapshot.KnownDriverCount > 0 && snapshot.Cars.Count > 0,
                $"{snapshot.KnownDriverCount} bekannte Fahrer · {snapshot.Cars.Count} Live-Fahrzeuge"),
            new RaceControlReadinessCheck(
                "STRECKENKARTE",
                input.TrackMapLoaded
                    && !string.IsNullOrWhiteSpace(snapshot.TrackMapKey),
                !input.TrackMapLoaded || string.IsNullOrWhiteSpace(snapshot.TrackMapKey)
                    ? "keine geladene Karte für " + snapshot.TrackName
                    : snapshot.TrackName + " · " + snapshot.TrackMapKey),
            new RaceControlReadinessCheck(
                "KAMERAKATALOG",
                snapshot.CameraGroups.Count > 0 && snapshot.Cameras.Count > 0,
                $"{snapshot.CameraGroups.Count} Gruppen · {snapshot.Cameras.Count} Kameras"),
            new RaceControlReadinessCheck(
                "REPLAY-STEUERUNG",
                !snapshot.IsOnTrack,
                snapshot.IsOnTrack
                    ? "iRacing-Fahrzeug verlassen, damit Replay und Kamera steuerbar sind"
                    : "außerhalb des Fahrzeugs"),
            new RaceControlReadinessCheck(
                "RAUMVERBINDUNG",
                !roomActive || input.RoomConnected,
                !roomActive
                    ? "Einzelplatzbetrieb"
                    : input.RoomConnected
                        ? $"verbunden · {members.Length} Teilnehmer"
                        : "Produktionsraum wird nicht erreicht"),
            new RaceControlReadinessCheck(
                "IRACING-BEFEHLSRECHNER",
                hostPresent,
                !roomActive
                    ? "lokale Befehlsausführung"
                    : hostPresent
                        ? singleIracingHost!.Name
                        : "genau ein verbundener iRacing-Host erforderlich"),
            new RaceControlReadinessCheck(
                "ENTSCHEIDUNGSINSTANZ",
                singleDecisionAuthority,
                !roomActive
                    ? "alleinige Rennleitung"
                    : singleDecisionAuthority
                        ? members.Single(member => member.IsDecisionAuthority).Name
                        : "genau eine Entscheidungsinstanz erforderlich"),
            new RaceControlReadinessCheck(
                "FERNBEFEHLE",
                remoteCommandReady,
                !roomActive
                    ? "nicht erforderlich"
                    : singleIracingHost is null
                        ? "kein Befehlsrechner ausgewählt"
                        : singleIracingHost.RemoteCommandsEnabled
                            ? $"bei {singleIracingHost.Name} freigegeben"
                            : $"bei {singleIracingHost.Name} gesperrt"),
            new RaceControlReadinessCheck(
                "REKO-ZUWEISUNGEN",
                stewardContinuityReady,
                !roomActive
                    ? "Einzelplatzbetrieb"
                    : input.PendingStewardDisconnects > 0
                        ? $"{input.PendingStewardDisconnects} Reko-Verbindung(en) in Schutzfrist"
                        : openAssignments > 0
                            ? $"{openAssignments} offene Zuweisung(en) ohne anwesende Rennkommission"
                            : "alle offenen Zuweisungen erreichbar"),
        };
        // Without checkedAt the timestamp is local time, not UTC.
        return new RaceControlReadinessResult(checkedAt ?? DateTime.Now, checks);
    }
}

/// <summary>
/// Role names are classified by case-insensitive substring, so a role only has to contain a keyword
/// anywhere in its text.
/// </summary>
public static class RaceControlRolePolicy
{
    public static bool IsLeader(string? role) =>
        !string.IsNullOrWhiteSpace(role)
        && role.Contains("Leiter", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any of four keywords marks a steward, including roles that contain the word for race
    /// direction; null or blank roles never match.
    /// </summary>
    public static bool IsSteward(string? role)
    {
        if (string.IsNullOrWhiteSpace(role))
        {
            return false;
        }
        return role.Contains("Reko", StringComparison.OrdinalIgnoreCase)
            || role.Contains("Rennkommission", StringComparison.OrdinalIgnoreCase)
            || role.Contains("Rennleitung", StringComparison.OrdinalIgnoreCase)
            || role.Contains("Steward", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A role counts as race control when it qualifies as either leader or steward.
    /// </summary>
    public static bool IsRaceControl(string? role) =>
        IsLeader(role) || IsSteward(role);
}
