/*
 * Compares two consecutive telemetry snapshots and returns an informational incident only when the
 * session flags differ between samples of one connected, live, uninterrupted session.
 */
namespace DalraTor;

/// <summary>
/// Translates telemetry flag observations into race-control records, ignoring
/// discontinuous session transitions such as reconnects or session changes.
/// </summary>
public static class RaceSessionEventPolicy
{
    public static IncidentItem? FlagChange(RaceControlSnapshot? previous, RaceControlSnapshot current)
    {
        // Counts as continuous only when both snapshots are connected and live, share session key,
        // session number and track map, and the later one is 0 to 2.5 seconds ahead. For example,
        // 100.0 followed by 101.5 passes.
        bool nonContinuousTransition = previous is null
            || !previous.IsConnected
            || !current.IsConnected
            || !previous.AutomationLive
            || !current.AutomationLive
            || string.IsNullOrWhiteSpace(current.SessionKey)
            || previous.SessionKey != current.SessionKey
            || previous.SessionNumber != current.SessionNumber
            || previous.TrackMapKey != current.TrackMapKey
            || (
                current.SessionTime - previous.SessionTime < 0
                || current.SessionTime - previous.SessionTime > 2.5);

        // Comparisons with NaN are always false, so NaN times slip past the range check above and
        // have to be rejected here. previous cannot be null at this point, because a null previous
        // already makes the transition non-continuous.
        if (nonContinuousTransition
            || double.IsNaN(current.SessionTime)
            || double.IsNaN(previous!.SessionTime)
            || double.IsInfinity(current.SessionTime)
            || double.IsInfinity(previous.SessionTime)
            || previous.SessionFlags == current.SessionFlags)
            return null;

        return new IncidentItem
        {
            Type = "Flaggen: " + current.SessionFlags,
            Source = "iRacing Live",
            Cars = "Sitzung",
            CarIdx = -1,
            DriverName = "",
            Lap = "—",
            Severity = "INFO",
            Confidence = 100,
            Evidence = "iRacing-Sitzungsflaggen geändert",
            SessionKey = current.SessionKey,
            SessionNumber = current.SessionNumber,
            SessionTimeSeconds = current.SessionTime,
            ReplayTimeSeconds = Math.Max(0, current.SessionTime - 4),
            Status = "NEU"
        };
    }
}
