/*
 * Holds a steward vote outcome as immutable records: one keeps tallies and majority flags and
 * builds an uppercase German status line from them, the other keeps whether finalization is
 * allowed and why.
 */
namespace DalraTor;

/// <summary>
/// Zentraler Entscheidungskernwert für Mehrheit und Stimmenstatus.
/// </summary>
public sealed record DecisionConsensus(
    int EligibleStewards,
    int VotesCast,
    int RequiredVotes,
    string LeadingDecision,
    int LeadingVotes,
    bool HasMajority,
    bool IsTie,
    bool HasDifferentVotes)
{
    public string StatusText
    {
        get
        {
            // Checked first, so zero votes shows this text whatever the flags say.
            if (VotesCast == 0)
                return $"NOCH KEINE STIMMEN · 0/{EligibleStewards}";
            // Without a majority, a tie wins over conflict; the conflict text appears only when
            // votes differ, otherwise the line shows progress toward RequiredVotes.
            if (!HasMajority)
                return IsTie
                    ? $"GLEICHSTAND · {VotesCast}/{EligibleStewards} STIMMEN"
                    : HasDifferentVotes
                        ? $"KONFLIKT · FÜHREND {LeadingDecision} MIT {LeadingVotes}/{RequiredVotes} BENÖTIGTEN STIMMEN"
                        : $"NOCH KEINE MEHRHEIT · {LeadingDecision} · {LeadingVotes}/{RequiredVotes} BENÖTIGTEN STIMMEN";
            // Measured against EligibleStewards, not RequiredVotes, e.g. 3 of 5 stewards gives
            // "3/5".
            return $"MEHRHEIT · {LeadingDecision} · {LeadingVotes}/{EligibleStewards}";
        }
    }
}

/// <summary>
/// Prüfergebnis für den Steuerungsabschluss.
/// </summary>
public sealed record DecisionFinalizationAssessment(
    bool Allowed,
    bool LeaderOverride,
    bool MajorityMatched,
    string Reason);
