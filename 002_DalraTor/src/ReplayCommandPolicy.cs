/*
 * Turns an incident into a replay jump target only when it belongs to the currently loaded
 * session, and range-checks camera, speed and car number inputs. The session match uses the
 * incident's key when it has one, and otherwise its session number.
 */
namespace DalraTor;

public static class ReplayCommandPolicy
{
    public static bool TryCreateTarget(IncidentItem incident, string currentSessionKey, int currentSessionNumber, double preRollSeconds, out ReplayTarget target, out string reason)
    {
        target = default; reason = "";
        if (string.IsNullOrWhiteSpace(currentSessionKey)) { reason = "Die aktuelle iRacing-Sitzung ist noch nicht vollständig geladen."; return false; }
        if (!string.IsNullOrWhiteSpace(incident.SessionKey))
        {
            if (!incident.SessionKey.Equals(currentSessionKey, StringComparison.OrdinalIgnoreCase)) { reason = "Der Vorfall gehört zu einer anderen iRacing-Sitzung. Der Replay-Sprung wurde aus Sicherheitsgründen nicht gesendet."; return false; }
        }
        else if (incident.SessionNumber != currentSessionNumber) { reason = "Der ältere Vorfall gehört nicht zur aktuell geöffneten iRacing-Sitzung."; return false; }
        // The start is the incident's session time minus a pre-roll clamped to 0–60 s, with 8 s
        // used when the pre-roll is not finite. For example, 100 s with a 10 s pre-roll gives 90
        // s. Without a session time, the replay time is used unchanged.
        var time = incident.SessionTimeSeconds > 0 && double.IsFinite(incident.SessionTimeSeconds)
            ? incident.SessionTimeSeconds - Math.Clamp(double.IsFinite(preRollSeconds) ? preRollSeconds : 8, 0, 60)
            : incident.ReplayTimeSeconds;
        if (!double.IsFinite(time) || time < 0) time = 0;
        // Capping at int.MaxValue keeps the cast below from overflowing. Negative or non-finite
        // times were already reset to 0.
        var milliseconds = Math.Min(time * 1000d, int.MaxValue);
        target = new(Math.Max(0, incident.SessionNumber), (int)Math.Round(milliseconds));
        return true;
    }

    public static bool IsValidCameraGroup(int cameraGroup) => cameraGroup is >= 0 and <= ushort.MaxValue;
    public static bool IsValidCameraNumber(int camera) => camera is >= 0 and <= ushort.MaxValue;
    public static bool IsValidReplaySpeed(int speed) => speed is >= -16 and <= 16;

    public static bool TryResolveCameraCarNumber(string? requested, string? incidentCarNumber, out string carNumber)
    {
        var source = string.IsNullOrWhiteSpace(requested) ? incidentCarNumber : requested;
        carNumber = source?.Trim().TrimStart('#') ?? "";
        // An empty result counts as valid, meaning no car was given. Otherwise it must be one to
        // six digits, so " #42 " resolves to "42".
        return carNumber.Length <= 6 && (carNumber.Length == 0 || carNumber.All(char.IsDigit));
    }
}
