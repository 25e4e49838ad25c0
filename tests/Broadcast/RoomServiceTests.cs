/*
 * Tests RoomService against a server process started per test. The tests cover refusals before
 * joining, a chat round trip, room-wide id reservation, and the reconnect status when the server
 * goes away. Inbox subscribes to MessageReceived at construction so that no message is missed, and
 * other test classes reuse it.
 */
using System.Collections.Concurrent;
using BridaLor.Tests.Support;
using DalraTor;
using Xunit;

namespace BridaLor.Tests.Broadcast;

public class RoomServiceTests
{
    internal sealed class Inbox
    {
        readonly BlockingCollection<RoomMessage> _messages = [];
        public Inbox(RoomService room) => room.MessageReceived += _messages.Add;

        public RoomMessage Next(Func<RoomMessage, bool> match)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            // A single ten-second deadline is set once and the remaining time is clamped at zero,
            // so the whole call never waits longer; messages that do not match are taken and
            // dropped.
            while (_messages.TryTake(out var message, deadline - DateTime.UtcNow > TimeSpan.Zero ? deadline - DateTime.UtcNow : TimeSpan.Zero))
                if (match(message)) return message;
            throw new TimeoutException("No matching room message.");
        }
    }

    [Fact]
    public async Task AChatMessageReachesTheOtherMemberAndIdsAreRoomWide()
    {
        using var server = new StandInServerProcess();
        await using var owner = new RoomService();
        await using var guest = new RoomService();
        var ownerInbox = new Inbox(owner);
        var guestInbox = new Inbox(guest);
        // Before joining a room there is no id to reserve, so null comes back.
        Assert.Null(await owner.ReserveNextIdAsync("incident"));
        // Access codes never travel unencrypted off this machine.
        await Assert.ThrowsAsync<InvalidOperationException>(() => owner.JoinRoomAsync("http://relay.example.org", "ABCDEF", "123456", "Anna", "Beobachter"));

        await owner.CreateRoomAsync(server.BaseAddress.ToString(), "Anna", "Testlauf", "Reko-Leiter");
        await guest.JoinRoomAsync(server.BaseAddress.ToString(), owner.RoomCode, owner.AccessCode, "Ben", "Rennkommission");
        guestInbox.Next(message => message.Type == "welcome");
        ownerInbox.Next(message => message.Type == "presence" && message.Members?.Count == 2);
        Assert.True(owner.IsOwner);
        Assert.True(owner.IsDecisionAuthority);
        Assert.False(guest.IsOwner);

        await owner.SendAsync(new RoomMessage { Type = "chat", Sender = "Anna", Text = "Startfreigabe" });
        var chat = guestInbox.Next(message => message.Type == "chat");
        Assert.Equal("Startfreigabe", chat.Text);
        Assert.Equal(owner.LocalParticipantId, chat.SenderId);
        Assert.True(chat.SenderIsOwner);

        // Reservations from both members draw on one room-wide sequence, so the three ids differ.
        var ids = new[] { await owner.ReserveNextIdAsync("incident"), await guest.ReserveNextIdAsync("incident"), await guest.ReserveNextIdAsync("incident") };
        Assert.All(ids, Assert.NotNull);
        Assert.Equal(3, ids.Distinct().Count());

        // The relay goes away and a reconnect attempt fails; leaving the room still works.
        var reconnectFailed = new TaskCompletionSource();
        guest.StatusChanged += status => { if (status.StartsWith("NEUVERBINDUNG IN ARBEIT")) reconnectFailed.TrySetResult(); };
        // Disposing the server ends the relay, and the guest reports its failed reconnect through
        // StatusChanged.
        server.Dispose();
        await reconnectFailed.Task.WaitAsync(TimeSpan.FromSeconds(15));
        await guest.StopAsync();
        Assert.False(guest.IsConnected);
    }
}
