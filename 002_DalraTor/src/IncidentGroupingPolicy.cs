/*
 * Decides whether a new live incident repeats or joins an existing one. IsDuplicate needs the same
 * car and exact type within 5 seconds and 0.01 lap. CanGroup accepts different reports within 2.5
 * seconds and 0.012 lap if they share a car or participant, or if either is a contact. Both need
 * two live reports from one session and an open existing incident.
 */
using System.Linq;

namespace DalraTor;

public static class IncidentGroupingPolicy
{
    public static bool IsDuplicate(IncidentItem existing, IncidentItem incoming)
    {
        return !IsTerminal(existing)
               && IsLiveAndSameSession(existing, incoming)
               && existing.CarIdx == incoming.CarIdx
               && existing.Type.Equals(incoming.Type, StringComparison.Ordinal)
               && Math.Abs(existing.SessionTimeSeconds - incoming.SessionTimeSeconds) <= 5
               && CircularTrackDistance(existing.LapDistance, incoming.LapDistance) <= 0.01;
    }

    public static bool CanGroup(IncidentItem existing, IncidentItem incoming)
    {
        if (!IsLiveAndSameSession(existing, incoming)
            || IsTerminal(existing)
            || Math.Abs(existing.SessionTimeSeconds - incoming.SessionTimeSeconds) > 2.5
            || CircularTrackDistance(existing.LapDistance, incoming.LapDistance) > 0.012)
        {
            return false;
        }

        IncidentSignal existingSignal = Classify(existing.Type);
        IncidentSignal incomingSignal = Classify(incoming.Type);
        // Unclassified reports never group, and two off-track reports are kept apart even at the
        // same spot.
        if (existingSignal == IncidentSignal.Other
            || incomingSignal == IncidentSignal.Other
            || (existingSignal == IncidentSignal.OffTrack
                && incomingSignal == IncidentSignal.OffTrack))
        {
            return false;
        }

        bool sameVehicle = existing.CarIdx >= 0 && existing.CarIdx == incoming.CarIdx;
        bool sharedParticipant = Participants(existing)
            .Intersect(Participants(incoming))
            .Any();
        bool contactSignal = existingSignal == IncidentSignal.Contact
                             || incomingSignal == IncidentSignal.Contact;

        return sameVehicle || sharedParticipant || contactSignal;
    }

    /// <summary>
    /// Positions are fractions of a lap, so the shorter way round is used: 0.995 and 0.003 differ
    /// by 0.992 directly but by 0.008 across the line. A non-finite input returns infinity, which
    /// fails every threshold.
    /// </summary>
    public static double CircularTrackDistance(double left, double right)
    {
        if (!double.IsFinite(left) || !double.IsFinite(right))
            return double.PositiveInfinity;

        double absoluteDifference = Math.Abs(left - right);
        return Math.Min(absoluteDifference, Math.Abs(1d - absoluteDifference));
    }

    private static bool IsLiveAndSameSession(IncidentItem left, IncidentItem right)
    {
        if (!left.Source.Equals("iRacing Live", StringComparison.OrdinalIgnoreCase)
            || !right.Source.Equals("iRacing Live", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Equal iracing| keys, as built by IncidentSessionIdentity, settle the match without the
        // time window. Other equal keys, or matching session numbers when a key is missing, still
        // need the 5-minute wall-clock check.
        if (!string.IsNullOrWhiteSpace(left.SessionKey)
            && !string.IsNullOrWhiteSpace(right.SessionKey))
        {
            if (!left.SessionKey.Equals(right.SessionKey, StringComparison.OrdinalIgnoreCase))
                return false;
            if (left.SessionKey.StartsWith("iracing|", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        else if (left.SessionNumber != right.SessionNumber)
        {
            return false;
        }

        return Math.Abs((left.Time - right.Time).TotalMinutes) <= 5;
    }

    /// <summary>
    /// This is the same test as IncidentWorkflowPolicy.IsTerminal: a closed or decided status,
    /// compared case-sensitively, or a recorded finalizer.
    /// </summary>
    private static bool IsTerminal(IncidentItem item) =>
        item.Status is "ENTSCHIEDEN" or "GESCHLOSSEN"
        || !string.IsNullOrWhiteSpace(item.FinalizedBy);

    /// <summary>
    /// A null participant list counts as empty, and the primary car is added, so a report without
    /// participants still shares its own car.
    /// </summary>
    private static HashSet<int> Participants(IncidentItem item)
    {
        HashSet<int> participants = (item.Participants ?? [])
            .Where(participant => participant.CarIdx >= 0)
            .Select(participant => participant.CarIdx)
            .ToHashSet();
        if (item.CarIdx >= 0)
            participants.Add(item.CarIdx);
        return participants;
    }

    /// <summary>
    /// Contact is tested first, so 'Off Track Kontakt' is Contact here but OffTrack in
    /// IncidentClassifier, and INCIDENT on its own is Other here.
    /// </summary>
    private static IncidentSignal Classify(string type)
    {
        string normalized = type.ToUpperInvariant();
        if (normalized.Contains("KONTAKT") || normalized.Contains("MEHRFAHRZEUG"))
            return IncidentSignal.Contact;
        if (normalized.Contains("DREHER")
            || normalized.Contains("UNFALL")
            || normalized.Contains("STEHEND")
            || normalized.Contains("LANGSAM"))
        {
            return IncidentSignal.LossOfControl;
        }
        if (normalized.Contains("OFF TRACK"))
            return IncidentSignal.OffTrack;
        return IncidentSignal.Other;
    }

    private enum IncidentSignal
    {
        Other,
        OffTrack,
        LossOfControl,
        Contact
    }
}
