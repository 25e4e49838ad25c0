/*
 * Brings up the Pitwall page on its Team section for a planned demo or a planned room; for a room,
 * the room is requested first and joined only if the page confirms it.
 */
using BridaLor.Views;

namespace BridaLor.Services;

public sealed partial class NavigationService
{
    /// <summary>
    /// Shows the Pitwall page and returns it; MainWindow sets it.
    /// </summary>
    public Func<PitwallModuleView>? ShowPitwall { get; set; }

    public async Task OpenPlannedDemo()
    {
        await EnsureTeamsAccessAsync();
        var pitwall = OpenPitwallTeam();
        pitwall.StartPlannedDemo();
    }

    public async Task OpenPlannedRoom(string teamId, string raceId, string entryId, bool replace)
    {
        var room = await RequestPlannedRoomAsync(teamId, raceId, entryId, replace);
        var pitwall = OpenPitwallTeam();
        if (pitwall.ConfirmPlannedRoom()) await pitwall.JoinPlannedRoom(room);
    }

    private PitwallModuleView OpenPitwallTeam()
    {
        // A missing delegate or a null page throws InvalidOperationException with a German
        // message.
        var pitwall = ShowPitwall?.Invoke() ?? throw new InvalidOperationException("Die Pitwall-Seite ist nicht verfügbar.");
        pitwall.NavigateSection("Team");
        return pitwall;
    }
}
