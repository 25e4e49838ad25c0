using System.Text.Json;

namespace BridaLor.Services;

/// <summary>
/// Opens what the team planner hands over on the Pitwall page: its demo, or a planned team room
/// that the account service names. Each refusal throws with a message the user can read.
/// </summary>
public sealed partial class NavigationService
{
    private readonly AccountSession _account;

    public NavigationService(AccountSession account)
    {
        _account = account;
    }

    /// <summary>
    /// Asks the account service for the team room of a planned race entry ({roomCode, accessKey,
    /// ownerKey}); with <paramref name="replace"/> a new room replaces the entry's earlier one.
    /// </summary>
    public async Task<JsonElement> RequestPlannedRoomAsync(string teamId, string raceId, string entryId, bool replace)
    {
        await EnsureTeamsAccessAsync();
        return await _account.RequestAsync("api/teams/rooms", new { teamId, raceId, entryId, replace }, true);
    }

    private async Task EnsureTeamsAccessAsync()
    {
        if (!await _account.CheckAccessAsync("teams"))
            throw new InvalidOperationException("Für die Teamverwaltung fehlt die Freigabe dieses Kontos.");
    }
}
