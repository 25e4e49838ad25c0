/*
 * Determines the room's majority decision from steward votes. Votes are filtered to known decision
 * labels and reduced to each steward's latest vote, then counted per decision. The top count is
 * accepted only if no other decision has the same count and it reaches a strict majority of the
 * eligible stewards. Older duration-only labels still count as valid votes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalraTor;

/// <summary>Representiert die nach Mehrheit bestätigte Entscheidung des Rennleitungsraums.</summary>
public static class DecisionConsensusPolicy
{
    /// <summary>
    /// Matched ordinally, so a vote must equal a label exactly, including case and umlauts.
    /// </summary>
    public static readonly string[] Decisions =
    {
        "Keine weitere Maßnahme",
        "Verwarnung",
        "Stop-and-Hold 5 Sekunden",
        "Stop-and-Hold 10 Sekunden",
        "Stop-and-Hold 15 Sekunden",
        "Stop-and-Hold 30 Sekunden",
        "Stop-and-Hold 1 Runde",
        "Stop-and-Hold 2 Runden",
        "Durchfahrtsstrafe",
        "Stop-and-Go-Strafe",
        "Disqualifikation"
    };
    // Ältere, nur auf die Dauer bezogene Auswahlen bleiben abwärtskompatibel lesbar.
    private static readonly string[] LegacyDecisions = { "5 Sekunden", "10 Sekunden", "15 Sekunden", "30 Sekunden" };

    /// <summary>
    /// A null decision is compared as an empty string, which matches no label.
    /// </summary>
    public static bool IsAllowedDecision(string? decision)
        => Decisions.Contains(decision ?? "", StringComparer.Ordinal)
           || LegacyDecisions.Contains(decision ?? "", StringComparer.Ordinal);

    public static DecisionConsensus Calculate(IEnumerable<DecisionVoteInput> votes, int eligibleStewards)
    {
        // Steward names that differ only in case count as one steward. Their vote with the latest
        // Time wins, and the stable ordering keeps the first one on equal times.
        var latestVotes = (votes ?? Array.Empty<DecisionVoteInput>())
            .Where(vote => !string.IsNullOrWhiteSpace(vote.Steward) && IsAllowedDecision(vote.Decision))
            .GroupBy(vote => vote.Steward, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(vote => vote.Time).First())
            .ToArray();
        // Zero or negative eligibility becomes a quorum of 1, so a single vote can then decide.
        var quorum = Math.Max(1, eligibleStewards);
        // Integer division: 5 eligible need 3 votes, 4 eligible also need 3, and 1 eligible needs
        // 1.
        var requiredVotes = quorum / 2 + 1;
        var groups = latestVotes.GroupBy(vote => vote.Decision, StringComparer.Ordinal)
            .Select(group => new { Decision = group.Key, Count = group.Count() })
            .OrderByDescending(group => group.Count)
            .ThenBy(group => group.Decision, StringComparer.Ordinal)
            .ToArray();
        var leadingVotes = groups.FirstOrDefault()?.Count ?? 0;
        // With 2 votes for "Verwarnung" and 2 for "Durchfahrtsstrafe", there are two leaders, so
        // the result is tied, the decision is empty and nothing is accepted.
        var leaders = groups.Where(group => group.Count == leadingVotes && leadingVotes > 0).Select(group => group.Decision).ToArray();
        var tied = leaders.Length > 1;
        var leadingDecision = tied || leaders.Length == 0 ? "" : leaders[0];
        // With 5 eligible stewards, 3 votes for one decision are accepted. A 2-to-1 split among 3
        // voters is not, since 2 is below 3.
        var accepted = !tied && leadingVotes >= requiredVotes;
        return new DecisionConsensus(quorum, latestVotes.Length, requiredVotes, leadingDecision, leadingVotes, accepted, tied, groups.Length > 1);
    }
}
