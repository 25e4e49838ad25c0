/*
 * Decides whether an actor may set an incident's assignee and review status. Leaders and the
 * decision authority may make any change that ends in a listed review status. A steward may only
 * claim an unassigned incident for themselves, keep their own, or hand their own back to the pool
 * as NEU.
 */
namespace DalraTor;

public static class IncidentAssignmentPolicy
{
    public static readonly string[] ReviewStatuses = [ "NEU", "ZUGEWIESEN", "PRÜFUNG", "RÜCKFRAGE", "ENTSCHEIDEN", "ABSTIMMUNG" ];

    public static bool IsUnassigned(string assignment)
    {
        return string.IsNullOrWhiteSpace(assignment)
            || assignment.Equals("Nicht zugewiesen", StringComparison.OrdinalIgnoreCase)
            || assignment.Equals("Unassigned", StringComparison.OrdinalIgnoreCase);
    }

    public static bool CanChange(
        string currentAssignment,
        string actorName,
        string actorRole,
        bool isDecisionAuthority,
        string targetAssignment,
        string targetStatus)
    {
        // Only these statuses can be reached here, so a finished status such as ENTSCHIEDEN is
        // refused even for leaders; null counts as empty and fails.
        if (!ReviewStatuses.Contains(
                targetStatus ?? "",
                StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }

        if (isDecisionAuthority || RaceControlRolePolicy.IsLeader(actorRole))
        {
            return true;
        }

        if (!RaceControlRolePolicy.IsSteward(actorRole)
            || string.IsNullOrWhiteSpace(actorName))
        {
            return false;
        }

        bool currentIsActor = StewardAssignmentPolicy.Matches(
            currentAssignment,
            actorName);
        bool targetIsActor = StewardAssignmentPolicy.Matches(
            targetAssignment,
            actorName);
        bool canReturnToPool = currentIsActor
            && IsUnassigned(targetAssignment)
            && targetStatus.Equals("NEU", StringComparison.OrdinalIgnoreCase);

        if (!IsUnassigned(currentAssignment))
        {
            return (currentIsActor && targetIsActor) || canReturnToPool;
        }

        return targetIsActor;
    }
}
