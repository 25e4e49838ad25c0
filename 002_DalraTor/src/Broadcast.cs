/*
 * Declares two enums: the audience a chat message is sent to, and incident categories.
 */
namespace DalraTor
{
    public enum IRacingChatAudience
    {
        All,
        RaceControl,
        Driver
    }

    public enum IncidentCategory
    {
        OffTrack,
        Contact,
        SpinOrStop,
        PitOrTow,
        Damage,
        BlueFlag,
        Other
    }
}
