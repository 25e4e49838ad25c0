namespace DalraTor;

/// <summary>
/// Answers the incident desk's filtered queries from the incidents its workspace context has seen
/// in the current session.
/// </summary>
public sealed class RaceOperationsClient
{
    private readonly RaceControlWorkspaceContext _context;

    public RaceOperationsClient(RaceControlWorkspaceContext context) => _context = context;

    public Task<IReadOnlyList<IncidentItem>> GetSnapshotAsync(string sessionId, RaceControlFilters filters)
    {
        IReadOnlyList<IncidentItem> rows = _context.Snapshot is { Session: { } session } snapshot && session.SessionId == sessionId
            ? snapshot.Incidents.Where(incident => Matches(incident, filters)).ToArray()
            : [];
        return Task.FromResult(rows);
    }

    private static bool Matches(IncidentItem incident, RaceControlFilters filters)
    {
        bool decided = (incident.Status ?? "").Trim().ToUpperInvariant() is "GESCHLOSSEN" or "ENTSCHIEDEN";
        if (filters.Statuses is { Length: > 0 } statuses && !statuses.Any(status => status switch
            {
                "OFFEN" => !decided,
                "ABGESCHLOSSEN" => decided,
                _ => string.Equals(status, incident.Status, StringComparison.OrdinalIgnoreCase)
            }))
            return false;
        var search = filters.Search?.Trim() ?? "";
        return search.Length == 0 || $"{incident.CarNumber} {incident.DriverName} {incident.Lap} {incident.Type} {incident.Description}"
            .Contains(search, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>Who the local steward is: the room member id of this machine, empty without a room.</summary>
public static class LocalStewardIdentity
{
    public static string CurrentUserId(string roomMemberId) => roomMemberId ?? "";
}

/// <summary>The operations view's mode: true while it shows the example field instead of live data.</summary>
public static class IOperations
{
    public static bool DesignMode { get; set; }
}
