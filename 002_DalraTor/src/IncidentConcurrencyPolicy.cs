/*
 * Uses revision counters to decide whether an incoming incident replaces the stored review or
 * decision. A higher revision wins and 3 against 3 loses. Two zeros pass, except for a decision on
 * a terminal incident.
 */
namespace DalraTor;

public static class IncidentConcurrencyPolicy
{
    public static bool ShouldApplyReview(IncidentItem current, IncidentItem incoming) =>
        incoming.ReviewRevision > current.ReviewRevision ||
        (incoming.ReviewRevision == 0L && current.ReviewRevision == 0L);

    public static bool ShouldApplyDecision(IncidentItem current, IncidentItem incoming) =>
        incoming.DecisionRevision > current.DecisionRevision ||
        (incoming.DecisionRevision == 0L
         && current.DecisionRevision == 0L
         && !IncidentWorkflowPolicy.IsTerminal(current));
}
