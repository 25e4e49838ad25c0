/*
 * Decides whether a chosen decision may finalize an incident, given the stored vote consensus. It
 * returns an assessment with three flags and a German message. The checks run in a fixed order,
 * and the first one that fails or matches returns: a valid decision, at least one vote, agreement
 * with the majority, single-steward mode, and finally the length of the justification.
 */
namespace DalraTor;

public static class DecisionFinalizationPolicy
{
    public static DecisionFinalizationAssessment Assess(
        DecisionConsensus consensus,
        string decision,
        string justification)
    {
        string normalizedDecision = decision?.Trim() ?? "";
        string normalizedJustification = justification?.Trim() ?? "";

        // Trimming comes first, so a padded value is judged by its trimmed text, and null input
        // becomes empty and is checked as such.
        if (!DecisionConsensusPolicy.IsAllowedDecision(normalizedDecision))
        {
            return new DecisionFinalizationAssessment(
                false,
                false,
                false,
                "Die gewählte Entscheidung ist ungültig.");
        }

        if (consensus.VotesCast == 0)
        {
            return new DecisionFinalizationAssessment(
                false,
                false,
                false,
                "Vor der Finalisierung muss mindestens eine gültige Stimme gespeichert werden.");
        }

        // This runs before the single-steward rule, so a lone steward whose own vote forms the
        // majority still passes. The ordinal compare makes any difference in case count as a
        // deviation.
        if (consensus.HasMajority &&
            consensus.LeadingDecision.Equals(normalizedDecision, StringComparison.Ordinal))
        {
            return new DecisionFinalizationAssessment(
                true,
                false,
                true,
                "Die Entscheidung entspricht der dokumentierten Mehrheit.");
        }

        if (consensus.EligibleStewards <= 1)
        {
            return new DecisionFinalizationAssessment(
                false,
                false,
                false,
                "Im Einzelbetrieb muss die finale Entscheidung der gespeicherten eigenen Stimme entsprechen.");
        }

        // Length is measured after trimming, so three letters padded with spaces count as 3 and
        // are rejected.
        if (normalizedJustification.Length < 10)
        {
            return new DecisionFinalizationAssessment(
                false,
                true,
                false,
                "Eine Abweichung von der Abstimmung benötigt eine nachvollziehbare Begründung mit mindestens 10 Zeichen.");
        }

        return new DecisionFinalizationAssessment(
            true,
            true,
            false,
            "Die Entscheidungsinstanz weicht mit dokumentierter Begründung von der Abstimmung ab.");
    }
}
