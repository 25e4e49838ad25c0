/*
 * Builds replay evidence bookmarks for an incident that can still be edited, and validates stored
 * bookmarks. TryCreate checks, in order, editability, bookmark count, pre-roll, the incident's
 * session position, author, car number and camera. It returns the first failure as a German reason
 * and leaves an empty new bookmark. IsValid reapplies length, range and control-character limits
 * to bookmarks from any source, including a 120 s pre-roll ceiling and time fields bounded to
 * 0–864000 s.
 */
namespace DalraTor;

/// <summary>Erstellt und prüft Replay-Prüfpunkte mit der von iRacing vorgegebenen Sitzungszeit.</summary>
public static class ReplayEvidencePolicy
{
    public const int MaximumBookmarksPerIncident = 200;

    public static bool TryCreate(
        IncidentItem? incident,
        RaceControlSnapshot? snapshot,
        RaceCarItem? car,
        CameraItem? camera,
        double preRollSeconds,
        string? author,
        string? note,
        out ReplayEvidenceBookmark bookmark,
        out string reason)
    {
        bookmark = new();
        reason = "";
        if (!IncidentWorkflowPolicy.CanEditReview(incident))
        {
            reason = "Der Vorfall ist bereits abgeschlossen.";
            return false;
        }
        // An incident without an evidence list passes this check. With 200 stored bookmarks, the
        // next one is refused.
        if (incident!.ReplayEvidence?.Count >= MaximumBookmarksPerIncident)
        {
            reason = $"Für diesen Vorfall sind bereits {MaximumBookmarksPerIncident} Replay-Prüfpunkte gespeichert.";
            return false;
        }
        // The pre-roll limit here is 120 s, the same as IsValid and wider than the 60 s allowed
        // for replay control.
        if (!double.IsFinite(preRollSeconds) || preRollSeconds is < 0 or > 120)
        {
            reason = "Der Replay-Vorlauf ist ungültig.";
            return false;
        }
        // A bookmark must pin an exact session, so an empty key is refused here, although the jump
        // path falls back to the session number.
        if (string.IsNullOrWhiteSpace(incident.SessionKey) || incident.SessionNumber < 0 ||
            !double.IsFinite(incident.SessionTimeSeconds) || incident.SessionTimeSeconds < 0)
        {
            reason = "Dem Vorfall fehlt eine eindeutige iRacing-Sitzungsposition.";
            return false;
        }
        var cleanAuthor = Compact(author, 100);
        if (cleanAuthor.Length == 0)
        {
            reason = "Der Bediener konnte nicht eindeutig ermittelt werden.";
            return false;
        }
        // A selected car overrides the incident's own data, and "#7" becomes "7". Unlike the jump
        // path, an empty car number is refused here.
        var carNumber = (car?.Number ?? incident.CarNumber).Trim().TrimStart('#');
        var driverName = Compact(car?.Driver ?? incident.DriverName, 100);
        if (carNumber.Length is < 1 or > 6 || !carNumber.All(char.IsDigit))
        {
            reason = "Für den Prüfpunkt muss ein gültiger Fahrer ausgewählt sein.";
            return false;
        }
        if (camera is null)
        {
            reason = "Für den Prüfpunkt muss eine iRacing-Kamera ausgewählt sein.";
            return false;
        }

        // For example, an incident at 30 s with a 45 s pre-roll gives 0 rather than −15.
        var replayTime = Math.Max(0, incident.SessionTimeSeconds - preRollSeconds);
        // The live sample time is taken only when the snapshot has the same session key and number
        // as the incident; otherwise 0 is stored. Texts are compacted to the same limits IsValid
        // checks.
        bookmark = new()
        {
            Author = cleanAuthor,
            CapturedAt = DateTime.UtcNow,
            SessionKey = incident.SessionKey,
            SessionNumber = incident.SessionNumber,
            IncidentSessionTimeSeconds = incident.SessionTimeSeconds,
            RequestedReplayTimeSeconds = replayTime,
            LiveTelemetrySampleSeconds =
                snapshot is not null &&
                snapshot.SessionKey == incident.SessionKey &&
                snapshot.SessionNumber == incident.SessionNumber
                    ? Math.Max(0, snapshot.SessionTime)
                    : 0,
            PreRollSeconds = preRollSeconds,
            CarIdx = car?.CarIdx ?? incident.CarIdx,
            CarNumber = carNumber,
            DriverName = driverName,
            CameraGroup = camera.GroupNumber,
            CameraNumber = camera.Number,
            CameraName = Compact(camera.DisplayName, 200),
            Note = Compact(note, 2000)
        };
        return true;
    }

    /// <summary>
    /// The note is the only text allowed line breaks: CR and LF pass, and any other control
    /// character fails. CarIdx may be −1.
    /// </summary>
    public static bool IsValid(ReplayEvidenceBookmark? item) => item is not null &&
        item.Id.Length is >= 8 and <= 80 && !item.Id.Any(char.IsControl) &&
        item.Author.Length is >= 1 and <= 100 && !item.Author.Any(char.IsControl) &&
        item.SessionKey.Length is >= 1 and <= 300 && !item.SessionKey.Any(char.IsControl) &&
        item.SessionNumber is >= 0 and <= 1000 &&
        item.CarIdx is >= -1 and <= 10000 && item.CarNumber.Length is >= 1 and <= 6 &&
        item.CarNumber.All(char.IsDigit) && item.DriverName.Length <= 100 && !item.DriverName.Any(char.IsControl) &&
        item.CameraGroup is >= 0 and <= ushort.MaxValue &&
        item.CameraNumber is >= 0 and <= ushort.MaxValue &&
        item.CameraName.Length is >= 1 and <= 200 && !item.CameraName.Any(char.IsControl) &&
        item.Note.Length <= 2000 &&
        !item.Note.Any(character => char.IsControl(character) && character is not '\r' and not '\n') &&
        ValidTime(item.IncidentSessionTimeSeconds) && ValidTime(item.RequestedReplayTimeSeconds) &&
        ValidTime(item.LiveTelemetrySampleSeconds) && double.IsFinite(item.PreRollSeconds) &&
        item.PreRollSeconds is >= 0 and <= 120;

    /// <summary>
    /// 864000 seconds is ten days, so any negative or longer session time is rejected.
    /// </summary>
    private static bool ValidTime(double value) => double.IsFinite(value) && value is >= 0 and <= 864000;

    /// <summary>
    /// Joins on single spaces after replacing control characters such as CR, LF and tab, then cuts to the maximum. Example: "  a\n
    /// b " becomes "a b".
    /// </summary>
    private static string Compact(string? value, int maximum)
    {
        // Null becomes an empty string, which TryCreate treats as a missing author.
        var normalized = string.Join(" ", new string((value ?? "").Select(character => char.IsControl(character) ? ' ' : character).ToArray()).Split(' ', StringSplitOptions.RemoveEmptyEntries));
        return normalized[..Math.Min(maximum, normalized.Length)];
    }
}
