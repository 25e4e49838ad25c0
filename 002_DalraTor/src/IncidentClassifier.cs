/*
 * Sorts an incident type string into a filter category using substring tests on the uppercased
 * text.
 */
namespace DalraTor;

public static class IncidentClassifier
{
    /// <summary>
    /// Maps an incident type description onto its filter category.
    /// </summary>
    public static IncidentCategory Classify(string incidentType)
    {
        string normalized = incidentType?.Trim().ToUpperInvariant() ?? "";
        // The first match wins, so order matters: a type containing both OFF TRACK and KONTAKT
        // counts as OffTrack, and null or unmatched text falls through to Other.
        if (normalized.Contains("OFF TRACK"))
            return IncidentCategory.OffTrack;
        if (normalized.Contains("KONTAKT")
            || normalized.Contains("INCIDENT")
            || normalized.Contains("MEHRFAHRZEUG"))
            return IncidentCategory.Contact;
        if (normalized.Contains("LANGSAM")
            || normalized.Contains("STEHEND")
            || normalized.Contains("DREHER")
            || normalized.Contains("UNFALL"))
            return IncidentCategory.SpinOrStop;
        // These are plain substring checks, so any type containing BOX or TOW lands in PitOrTow.
        if (normalized.Contains("BOX")
            || normalized.Contains("TOW")
            || normalized.Contains("NOTINWORLD")
            || normalized.Contains("NICHT MEHR IN DER WELT"))
            return IncidentCategory.PitOrTow;
        if (normalized.Contains("FAST REPAIR") || normalized.Contains("SCHADEN"))
            return IncidentCategory.Damage;
        if (normalized.Contains("BLAUE-FLAGGE")
            || normalized.Contains("BLAUE FLAGGE")
            || normalized.Contains("BLUE FLAG"))
            return IncidentCategory.BlueFlag;
        return IncidentCategory.Other;
    }
}
