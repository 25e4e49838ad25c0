/*
 * Holds one on/off filter flag per incident category, all on by default, and maps IncidentCategory
 * values to those flags in both directions.
 */
namespace DalraTor;

public sealed class IncidentFilterSettings
{
    public bool OffTrack { get; set; } = true;
    public bool Contact { get; set; } = true;
    public bool SpinOrStop { get; set; } = true;
    public bool PitOrTow { get; set; } = true;
    public bool Damage { get; set; } = true;
    public bool BlueFlag { get; set; } = true;
    public bool Other { get; set; } = true;

    /// <summary>
    /// Any value without its own arm here reads the Other flag.
    /// </summary>
    public bool IsEnabled(IncidentCategory category) =>
        category switch
        {
            IncidentCategory.OffTrack => OffTrack,
            IncidentCategory.Contact => Contact,
            IncidentCategory.SpinOrStop => SpinOrStop,
            IncidentCategory.PitOrTow => PitOrTow,
            IncidentCategory.Damage => Damage,
            IncidentCategory.BlueFlag => BlueFlag,
            _ => Other
        };

    /// <summary>
    /// Uses the same mapping as IsEnabled, so SetEnabled(Damage, false) makes IsEnabled(Damage)
    /// false and leaves the other flags untouched; unlisted values change Other.
    /// </summary>
    public void SetEnabled(IncidentCategory category, bool enabled)
    {
        switch (category)
        {
            case IncidentCategory.OffTrack:
                OffTrack = enabled;
                break;
            case IncidentCategory.Contact:
                Contact = enabled;
                break;
            case IncidentCategory.SpinOrStop:
                SpinOrStop = enabled;
                break;
            case IncidentCategory.PitOrTow:
                PitOrTow = enabled;
                break;
            case IncidentCategory.Damage:
                Damage = enabled;
                break;
            case IncidentCategory.BlueFlag:
                BlueFlag = enabled;
                break;
            default:
                Other = enabled;
                break;
        }
    }
}
