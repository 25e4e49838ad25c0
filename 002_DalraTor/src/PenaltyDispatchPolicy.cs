/*
 * Tracks the sending of a penalty to iRacing as states stored on an IncidentItem, and builds the
 * chat notice that tells a driver of a decision. TryBegin marks the item pending; MarkSent clears
 * pending and sets it applied. MarkUncertain keeps it pending, and TryReleaseForRetry clears it so
 * TryBegin may run again. Every state change increments PenaltyDispatchRevision.
 * PenaltyNotificationPolicy turns a decision and note into text and hands it to
 * IRacingMessagePolicy for the chat command.
 */
namespace DalraTor;

/// <summary>
/// The states of sending a penalty to iRacing. A dispatch is begun and saved before the command
/// goes out; until it is marked sent it stays pending, so a crash or an unclear result is never
/// sent blindly a second time: it must be confirmed or released for retry.
/// </summary>
public static class PenaltyDispatchPolicy
{
    public const string Prepared = "VORBEREITET";
    public const string Uncertain = "UNKLAR";
    public const string Sent = "GESENDET";
    public const string Confirmed = "BESTÄTIGT";
    public const string Released = "ERNEUT FREIGEGEBEN";

    /// <summary>
    /// Only a dispatch that is pending and not yet applied needs resolution, so once MarkSent has
    /// run this stays false.
    /// </summary>
    public static bool RequiresResolution(IncidentItem item) => item.PenaltyDispatchPending && !item.PenaltyApplied;

    public static bool TryBegin(IncidentItem item, string by, string dispatchText, DateTime now, Guid requestId, out string error)
    {
        error = "";
        if (item.PenaltyApplied) { error = "Dieser Strafbefehl wurde bereits an iRacing gesendet."; return false; }
        // A prepared or uncertain dispatch blocks any new one until TryReleaseForRetry clears it.
        if (RequiresResolution(item)) { error = "Ein früherer Strafversand ist noch ungeklärt."; return false; }
        item.PenaltyDispatchPending = true;
        item.PenaltyDispatchState = Prepared;
        // The "N" format gives the GUID as 32 hex digits without hyphens.
        item.PenaltyDispatchRequestId = requestId.ToString("N");
        item.PenaltyDispatchStartedAt = now;
        item.PenaltyDispatchBy = by;
        item.PenaltyCommand = dispatchText;
        item.PenaltyStatus = "STRAFVERSAND VORBEREITET";
        item.PenaltyDispatchRevision++;
        return true;
    }

    public static void MarkUncertain(IncidentItem item, string reason)
    {
        item.PenaltyDispatchPending = true;
        item.PenaltyDispatchState = Uncertain;
        item.PenaltyStatus = "VERSAND UNKLAR · " + reason;
        item.PenaltyDispatchRevision++;
    }

    public static void MarkSent(IncidentItem item, DateTime sentAt)
    {
        item.PenaltyDispatchPending = false;
        item.PenaltyDispatchState = Sent;
        item.PenaltyApplied = true;
        item.PenaltyAppliedAt = sentAt;
        item.PenaltyStatus = "AN IRACING GESENDET · SERVERBESTÄTIGUNG AUSSTEHEND";
        item.PenaltyDispatchRevision++;
        // Sending also counts as a change to the penalty itself, so PenaltyRevision moves too.
        item.PenaltyRevision++;
    }

    public static void MarkConfirmed(IncidentItem item)
    {
        item.PenaltyDispatchState = Confirmed;
        item.PenaltyDispatchRevision++;
        item.PenaltyRevision++;
    }

    public static bool TryReleaseForRetry(IncidentItem item, string by, out string error)
    {
        error = "";
        // The release clears the request id, start time and command but records who released it in
        // PenaltyDispatchBy.
        if (!RequiresResolution(item)) { error = "Für diesen Vorfall gibt es keinen ungeklärten Strafversand."; return false; }
        item.PenaltyDispatchPending = false;
        item.PenaltyDispatchState = Released;
        item.PenaltyDispatchRequestId = "";
        item.PenaltyDispatchStartedAt = null;
        item.PenaltyDispatchBy = by;
        item.PenaltyCommand = "";
        item.PenaltyStatus = "ERNEUT FREIGEGEBEN";
        item.PenaltyDispatchRevision++;
        return true;
    }
}

/// <summary>The private chat message that tells a driver of the decision taken against them.</summary>
public static class PenaltyNotificationPolicy
{
    public static bool TryCreate(string carNumber, string decision, string note, out string command, out string error)
    {
        // For example, "10 Sekunden" with note "Kontakt" gives "Entscheidung der Rennleitung:
        // Stop-and-Hold 10 Sekunden. Begründung: Kontakt".
        var text = decision == "Verwarnung"
            ? "Die Rennleitung spricht eine Verwarnung aus."
            : "Entscheidung der Rennleitung: " + IncidentDecisionPolicy.LabelFor(decision) + ".";
        if (!string.IsNullOrWhiteSpace(note)) text += " Begründung: " + note.Trim();
        return IRacingMessagePolicy.TryBuildChatCommand(IRacingChatAudience.Driver, carNumber, text, out command, out error);
    }
}
