/*
 * Workflow gates: an incident is terminal when closed, decided or finalized. Review edits also
 * stop once a penalty is applied, and finalizing additionally requires that no penalty has been
 * confirmed.
 */
namespace DalraTor;

public static class IncidentWorkflowPolicy
{
    public static bool IsTerminal(IncidentItem incident) =>
        incident.Status is "GESCHLOSSEN" or "ENTSCHIEDEN"
        || !string.IsNullOrWhiteSpace(incident.FinalizedBy);

    public static bool CanEditReview(IncidentItem incident) =>
        !IsTerminal(incident) && !incident.PenaltyApplied;

    public static bool CanFinalize(IncidentItem incident) =>
        !IsTerminal(incident)
        && !incident.PenaltyApplied
        && string.IsNullOrWhiteSpace(incident.PenaltyConfirmedBy);
}
