/*
 * Runs pairs of PitwallTeamClient instances against the StandInServer process that the class
 * fixture starts, one client creating a room and the other joining it, and checks presence, pit
 * orders, shared notes, ownership transfer and refused joins. State reaches a client
 * asynchronously from the server, so every assertion first polls with Until until the awaited
 * value appears.
 */
using System.Net.Http.Json;
using BridaLor.Pitwall;
using BridaLor.Tests.Support;
using Xunit;

namespace BridaLor.Tests.Pitwall;

/// <summary>
/// PitwallTeamClient against the team room stand-in on loopback. AccountTokenProvider is static, so
/// these tests stay in one class and run one after another.
/// </summary>
public class TeamRoomTests(StandInServerProcess server) : IClassFixture<StandInServerProcess>
{
    private static TeamCarData Car(string driver, TeamPitAccess? access)
        => new("1:2:3", "Spa", "21", driver, "Team", 40, 5, 0.5f, 200, false, 0, "DRY", null, null, null, null, access, null, 100);

    /// <summary>
    /// Polls every 20 ms and returns the first non-null result; a probe that stays null for ten
    /// seconds fails the test with TimeoutException.
    /// </summary>
    private static async Task<T> Until<T>(Func<T?> probe)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < deadline; await Task.Delay(20))
            if (probe() is { } value) return value;
        throw new TimeoutException();
    }

    [Fact]
    public async Task TwoClientsInOneRoomSeeEachOther()
    {
        await using PitwallTeamClient engineer = new(), driver = new();
        await engineer.CreateAsync(server.BaseAddress.ToString(), "Eng", "Box 1");
        // The lower-cased room code still joins, so codes are matched without regard to case.
        await driver.JoinAsync(server.BaseAddress.ToString(), "Drv", engineer.RoomCode.ToLowerInvariant(), engineer.AccessKey);
        driver.Publish(Car("Drv", null));

        var seen = await Until(() => engineer.State?.Members.FirstOrDefault(m => m.Data is not null));
        Assert.True(engineer.IsConnected);
        Assert.Equal("21", seen.Data!.Number);
        // The member the engineer sees with data carries the driver's own SelfId.
        Assert.Equal(seen.Id, (await Until(() => driver.State?.Members.Length == 2 ? driver.State : null)).SelfId);

        // A data source that throws ends the session; the client still stops and opens a new room.
        engineer.DataSource = () => throw new InvalidOperationException("no data");
        // Waits until the failing data source has ended the engineer's session.
        await Until(() => engineer.IsConnected ? null : engineer);
        engineer.DataSource = null;
        await engineer.CreateAsync(server.BaseAddress.ToString(), "Eng", "Box 4");
        await Until(() => engineer.IsConnected ? engineer : null);
    }

    [Fact]
    public async Task AnEngineersPitOrderReachesTheDriverAndItsResultComesBack()
    {
        using var http = new HttpClient { BaseAddress = server.BaseAddress };
        (await http.PostAsJsonAsync("team/test/pitwall-grants", new { token = "engineer" })).EnsureSuccessStatusCode();
        await using PitwallTeamClient engineer = new(), driver = new();
        PitwallTeamClient.AccountTokenProvider = _ => "engineer";
        try { await engineer.CreateAsync(server.BaseAddress.ToString(), "Eng", "Box 2", "geheim-123"); }
        finally { PitwallTeamClient.AccountTokenProvider = null; }
        await driver.JoinAsync(server.BaseAddress.ToString(), "Drv", engineer.RoomCode, "geheim-123");
        TeamPitRequest? received = null;
        // The handler keeps the request it receives and returns the status the engineer should get
        // back.
        driver.PitCommandHandler = (delivery, _) => { received = delivery.Request; return "sent"; };
        // Publishing PitAccess makes the driver a target; the order below reuses its grant id.
        driver.Publish(Car("Drv", new TeamPitAccess(3, "grant-1", 100)));

        var target = await Until(() => engineer.State?.Members.FirstOrDefault(m => m.Data?.PitAccess is not null));
        var order = new TeamPitRequest("order-1", target.Id, "grant-1", "1:2:3", "21", "Drv", 100, 35, true, null, null);
        await engineer.SendPitAsync(order);

        // The handler's return value comes back as the PitResult status for the order id, and the
        // driver received the order unchanged.
        Assert.Equal("sent", (await Until(() => engineer.State?.PitResult is { Id: "order-1" } result ? result : null)).Status);
        Assert.Equal(order, received);
    }

    [Fact]
    public async Task NotesSavedByOneMemberReachTheOtherAndAStaleRevisionIsRefused()
    {
        await using PitwallTeamClient engineer = new(), driver = new();
        await engineer.CreateAsync(server.BaseAddress.ToString(), "Eng", "Box 4");
        await driver.JoinAsync(server.BaseAddress.ToString(), "Drv", engineer.RoomCode, engineer.AccessKey);
        await Until(() => engineer.State);

        // Saving against the current revision is accepted and raises it to 1.
        await engineer.SaveNotesAsync("Box in Runde 12", engineer.State!.NotesRevision);
        var seen = await Until(() => driver.State is { NotesRevision: 1 } state ? state : null);
        Assert.Equal("Box in Runde 12", seen.Notes);
        // One socket keeps the order: the stale save comes first and must not count.
        await driver.SaveNotesAsync("veraltet", 0);
        await driver.SaveNotesAsync("Reifen wechseln", 1);
        // Revision 0 is stale after the first save and is refused; the save at 1 is accepted and
        // raises the revision to 2.
        Assert.Equal(2, (await Until(() => engineer.State is { Notes: "Reifen wechseln" } state ? state : null)).NotesRevision);
    }

    [Fact]
    public async Task AnAcceptedOwnershipOfferMovesTheOwner()
    {
        await using PitwallTeamClient owner = new(), member = new();
        await owner.CreateAsync(server.BaseAddress.ToString(), "Eng", "Box 5");
        await member.JoinAsync(server.BaseAddress.ToString(), "Drv", owner.RoomCode, owner.AccessKey);
        var creator = (await Until(() => owner.State)).SelfId;
        var self = (await Until(() => member.State)).SelfId;
        Assert.Equal(creator, member.State!.OwnerId);

        // Transfer takes two steps: the owner offers, and the member accepts with the TransferId
        // that reached it.
        await owner.OfferOwnershipAsync(self);
        await member.AcceptOwnershipAsync(await Until(() => member.State?.TransferId));

        Assert.Equal(self, (await Until(() => owner.State?.OwnerId == self ? owner.State : null)).OwnerId);
    }

    [Fact]
    public async Task AWrongRoomPasswordIsRefused()
    {
        await using PitwallTeamClient engineer = new(), driver = new();
        await engineer.CreateAsync(server.BaseAddress.ToString(), "Eng", "Box 3");

        var refused = await Assert.ThrowsAsync<TeamConnectionException>(() => driver.JoinAsync(server.BaseAddress.ToString(), "Drv", engineer.RoomCode, "falsch"));
        // A wrong password ends in TeamConnectionException with status 403.
        Assert.Equal(403, refused.Status);
        await Assert.ThrowsAsync<InvalidOperationException>(() => driver.CreateAsync("http://teamserver.example", "Drv", "Box"));
    }
}
