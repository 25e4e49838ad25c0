/*
 * Logs in by posting the pairing code the way a browser would, then shows three things about the
 * planned room: it is refused until the account holds the teams entitlement, repeat requests
 * return the same room unless a new one is asked for, and the new room can be joined with its code
 * and keys until its one member appears.
 */
using System.Net.Http.Json;
using BridaLor.Pitwall;
using BridaLor.Services;
using BridaLor.Tests.Support;
using Xunit;

namespace BridaLor.Tests.Teams;

/// <summary>
/// The team planner's planned room, asked of the account stand-in through NavigationService and
/// joined on the team room stand-in as the Pitwall page does.
/// </summary>
public class PlannedRoomTests(StandInServerProcess server) : IClassFixture<StandInServerProcess>
{
    private const string Team = "0123456789abcdef0123456789abcdef", Race = "11111111111111111111111111111111", Entry = "22222222222222222222222222222222";

    [Fact]
    public async Task PlannedRoomNeedsTheTeamsEntitlementAndCanBeJoined()
    {
        var accountAddress = new Uri(server.BaseAddress, "account/");
        string? code = null;
        // The callback takes the browser's place. It posts the pairing code and login email to the
        // confirm endpoint, blocking on Result because the callback is synchronous, so code must
        // already be set by the handler passed to the login call.
        var session = new AccountSession(accountAddress, openBrowser: page =>
        {
            using var browser = new HttpClient();
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["pairingCode"] = code!, ["email"] = "planner@example.com" });
            browser.PostAsync(new Uri(page, "api/login/confirm"), form).Result.EnsureSuccessStatusCode();
        });
        await session.LoginWithShopifyAsync(c => code = c, CancellationToken.None);
        var navigation = new NavigationService(session);

        await Assert.ThrowsAsync<InvalidOperationException>(() => navigation.RequestPlannedRoomAsync(Team, Race, Entry, false));

        using var http = new HttpClient();
        (await http.PostAsJsonAsync(new Uri(accountAddress, "test/grants"), new { email = "planner@example.com", entitlement = "teams" })).EnsureSuccessStatusCode();
        // Requests for the same team, race and entry without replacement return the same room
        // code; passing true gives a fresh one.
        var room = await navigation.RequestPlannedRoomAsync(Team, Race, Entry, false);
        var again = await navigation.RequestPlannedRoomAsync(Team, Race, Entry, false);
        var replaced = await navigation.RequestPlannedRoomAsync(Team, Race, Entry, true);
        Assert.Equal(room.GetProperty("roomCode").GetString(), again.GetProperty("roomCode").GetString());
        Assert.NotEqual(room.GetProperty("roomCode").GetString(), replaced.GetProperty("roomCode").GetString());

        PitwallTeamClient.ServerAddress = server.BaseAddress.ToString();
        await using var client = new PitwallTeamClient();
        await client.JoinPlannedAsync("Anna", replaced.GetProperty("roomCode").GetString()!, replaced.GetProperty("accessKey").GetString()!, replaced.GetProperty("ownerKey").GetString()!);
        // The member list arrives asynchronously after the join, so this polls every 20 ms for up
        // to 10 seconds.
        for (var deadline = DateTime.UtcNow.AddSeconds(10); client.State?.Members.Length != 1 && DateTime.UtcNow < deadline;) await Task.Delay(20);
        Assert.Equal("Anna", Assert.Single(client.State!.Members).Name);
    }
}
