/*
 * Tracks stewards leaving a room, with a grace period so that a brief disconnect is not reported
 * as a departure. Observe compares two membership snapshots. A steward who vanishes is parked in
 * _pending until observedAt plus the grace. One who returns as a steward is reported as recovered,
 * and one who stays or returns with another role is a departure. CollectExpired must be called
 * repeatedly to turn pending entries whose time has passed into departures.
 */
namespace DalraTor;

public sealed class StewardAvailabilityTracker(TimeSpan disconnectGrace)
{
    /// <summary>
    /// Zero or negative grace is rejected at construction.
    /// </summary>
    private readonly TimeSpan _disconnectGrace = disconnectGrace > TimeSpan.Zero
        ? disconnectGrace
        : throw new ArgumentOutOfRangeException(nameof(disconnectGrace));
    private readonly Dictionary<string, PendingDisconnect> _pending = new(StringComparer.Ordinal);

    public int PendingDisconnects => _pending.Count;

    public StewardAvailabilityUpdate Observe(
        IEnumerable<RoomParticipant> previousMembers,
        IEnumerable<RoomParticipant> currentMembers,
        DateTimeOffset observedAt)
    {
        var previous = previousMembers.ToArray();
        var current = ById(currentMembers);
        var departures = new Dictionary<string, RoomParticipant>(StringComparer.Ordinal);
        var arrivals = new Dictionary<string, RoomParticipant>(StringComparer.Ordinal);
        var recovered = new Dictionary<string, RoomParticipant>(StringComparer.Ordinal);

        // Only members who were stewards in the previous snapshot are considered, and members with
        // blank ids are ignored.
        foreach (var member in previous.Where(member => RaceControlRolePolicy.IsSteward(member.Role)))
        {
            if (string.IsNullOrWhiteSpace(member.Id))
            {
                continue;
            }

            if (current.TryGetValue(member.Id, out var stillPresent))
            {
                _pending.Remove(member.Id);
                if (!RaceControlRolePolicy.IsSteward(stillPresent.Role))
                {
                    departures[member.Id] = member;
                }
                continue;
            }

            // An already pending steward keeps its original release time, so repeated snapshots do
            // not extend the grace; only a new pending entry is reported in arrivals.
            if (!_pending.ContainsKey(member.Id))
            {
                _pending[member.Id] = new(member, observedAt + _disconnectGrace);
                arrivals[member.Id] = member;
            }
        }

        // Catches stewards left pending by an earlier call who reappear now, even though the
        // previous snapshot lacked them.
        foreach (var (id, currentMember) in current)
        {
            if (!_pending.Remove(id, out var pending))
            {
                continue;
            }

            if (!RaceControlRolePolicy.IsSteward(currentMember.Role))
            {
                // The departure reports the stored snapshot, which still carries the steward role.
                departures[id] = pending.Participant;
            }
            else
            {
                recovered[id] = currentMember;
            }
        }

        return new(
            departures.Values.ToArray(),
            arrivals.Values.ToArray(),
            recovered.Values.ToArray(),
            _pending.Count);
    }

    public IReadOnlyList<RoomParticipant> CollectExpired(
        IEnumerable<RoomParticipant> currentMembers,
        DateTimeOffset observedAt)
    {
        var current = ById(currentMembers);
        var departures = new List<RoomParticipant>();

        // Iterates a copy because entries are removed inside the loop.
        foreach (var (id, pending) in _pending.ToArray())
        {
            if (current.TryGetValue(id, out var currentMember))
            {
                _pending.Remove(id);
                if (!RaceControlRolePolicy.IsSteward(currentMember.Role))
                {
                    departures.Add(pending.Participant);
                }
                continue;
            }

            // With a 30 s grace and a disconnect seen at 12:00:00, ReleaseAt is 12:00:30. A call
            // at 12:00:29 keeps the entry, and a call at 12:00:30 reports the departure.
            if (observedAt < pending.ReleaseAt)
            {
                continue;
            }

            _pending.Remove(id);
            departures.Add(pending.Participant);
        }

        return departures;
    }

    public void Clear() => _pending.Clear();

    /// <summary>
    /// Blank ids are dropped, and for duplicate ids the last occurrence wins.
    /// </summary>
    private static Dictionary<string, RoomParticipant> ById(IEnumerable<RoomParticipant> members) =>
        members
            .Where(member => !string.IsNullOrWhiteSpace(member.Id))
            .GroupBy(member => member.Id, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.Ordinal);

    private sealed record PendingDisconnect(RoomParticipant Participant, DateTimeOffset ReleaseAt);
}
