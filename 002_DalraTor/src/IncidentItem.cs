/*
 * Holds one incident as a plain mutable object serialized with System.Text.Json. Every property
 * has a default, so a new or partly filled object is usable at once. It covers identity and
 * timing, the cars involved, review state, votes, audit trail, final decision, and the penalty's
 * dispatch and confirmation state. Create starts a manual incident as NEU for a blank assignee and
 * as ZUGEWIESEN otherwise.
 */
using System.Text.Json.Serialization;

namespace DalraTor;

/// <summary>
/// One race-control incident: what happened, who reviews it, the votes and the final decision,
/// and the state of the penalty sent to iRacing. Shared in the room as JSON.
/// </summary>
public sealed class IncidentItem
{
    /// <summary>
    /// "INC-" plus the first eight hex digits of a new GUID in upper case, such as "INC-3F2A9C1B";
    /// a value read from JSON replaces it.
    /// </summary>
    public string Id { get; set; } = "INC-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
    /// <summary>
    /// Local time, not UTC.
    /// </summary>
    public DateTime Time { get; set; } = DateTime.Now;
    /// <summary>
    /// Derived from Time on each read, so it is kept out of the JSON.
    /// </summary>
    [JsonIgnore]
    public string DisplayTime => Time.ToString("HH:mm:ss");
    public string SessionKey { get; set; } = "";
    public int SessionNumber { get; set; }
    public double SessionTimeSeconds { get; set; }
    public double ReplayTimeSeconds { get; set; }
    public double LapDistance { get; set; }
    /// <summary>
    /// An em dash until a lap is known.
    /// </summary>
    public string Lap { get; set; } = "—";
    public string DriverName { get; set; } = "";
    public string Cars { get; set; } = "";
    public string CarNumber { get; set; } = "";
    /// <summary>
    /// -1 means no car index is known.
    /// </summary>
    public int CarIdx { get; set; } = -1;
    public string Type { get; set; } = "";
    public string Source { get; set; } = "Schiedsrichter";
    public string Severity { get; set; } = "";
    public int Confidence { get; set; }
    public string ConfidenceText { get; set; } = "";
    public string Evidence { get; set; } = "";
    public string Description { get; set; } = "";
    public List<IncidentParticipant> Participants { get; set; } = [];
    public List<InvestigationNote> InvestigationNotes { get; set; } = [];
    public List<ReplayEvidenceBookmark> ReplayEvidence { get; set; } = [];
    public List<StewardVote> Votes { get; set; } = [];
    public List<IncidentAuditEntry> AuditTrail { get; set; } = [];
    public string AssignedTo { get; set; } = "Nicht zugewiesen";
    /// <summary>
    /// Starts as NEU; Create sets ZUGEWIESEN when a steward is named.
    /// </summary>
    public string Status { get; set; } = "NEU";
    public string Decision { get; set; } = "";
    public string FinalizedBy { get; set; } = "";
    public FinalDecisionRecord? FinalDecision { get; set; }
    public string Notes { get; set; } = "";
    public string PenaltyDispatchState { get; set; } = "";
    public string PenaltyDispatchRequestId { get; set; } = "";
    public string PenaltyDispatchBy { get; set; } = "";
    public DateTime? PenaltyDispatchStartedAt { get; set; }
    public bool PenaltyDispatchPending { get; set; }
    public long PenaltyDispatchRevision { get; set; }
    public bool PenaltyApplied { get; set; }
    public DateTime? PenaltyAppliedAt { get; set; }
    public string PenaltyCommand { get; set; } = "";
    public string PenaltyStatus { get; set; } = "";
    public string PenaltyConfirmedBy { get; set; } = "";
    public DateTime? PenaltyConfirmedAt { get; set; }
    public long PenaltyRevision { get; set; }
    public long ReviewRevision { get; set; }
    public long DecisionRevision { get; set; }
    public string? LastClaimId { get; set; }

    /// <summary>A new manual incident, assigned to the given steward.</summary>
    public static IncidentItem Create(string assignee) => new()
    {
        Type = "Manuelle Prüfung",
        AssignedTo = assignee,
        Status = string.IsNullOrWhiteSpace(assignee) ? "NEU" : "ZUGEWIESEN"
    };
}
