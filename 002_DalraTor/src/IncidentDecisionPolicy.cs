namespace DalraTor;

/// <summary>The role names the steward options carry.</summary>
public static class RaceControlRoles
{
    public const string Steward = "Rennkommission";
    public const string Leader = "Reko-Leiter";
}

/// <summary>Review statuses an assignment sets (see IncidentAssignmentPolicy.ReviewStatuses).</summary>
public static class IncidentStatus
{
    public const string Open = "NEU";
    public const string InProgress = "PRÜFUNG";
    public const string PendingLeaderDecision = "ENTSCHEIDEN";
}

/// <summary>A steward's submitted assessment of an incident, sent with a room "decision" message.</summary>
public sealed record IncidentDecisionRecord(string Id, string Author, string Decision, string Note, DateTime Time);

public static class IncidentDecisionPolicy
{
    public static IncidentDecisionRecord CreateRecord(string id, string author, string decision, string note, DateTime time) =>
        new(id, string.IsNullOrWhiteSpace(author) ? "Rennleitung" : author.Trim(), decision.Trim(), note.Trim(), time);

    /// <summary>
    /// The label shown for a stored decision. Bare second values read as Stop-and-Hold, as in
    /// IRacingPenaltyPolicy; an empty decision reads as still open.
    /// </summary>
    public static string LabelFor(string? decision)
    {
        var text = decision?.Trim() ?? "";
        if (text.Length == 0) return "Noch keine Entscheidung";
        return text is "5 Sekunden" or "10 Sekunden" or "15 Sekunden" or "30 Sekunden" ? "Stop-and-Hold " + text : text;
    }
}
