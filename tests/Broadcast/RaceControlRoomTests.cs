/*
 * Checks the race-control features shared through a room. Two RoomService instances join one room
 * on a freshly started server process. The tests follow incident assignments merged by review
 * revision, a stale assignment refused, and a steward's admin command routed to the member running
 * iRacing with its result returned. They also cover the rule for unrevisioned decisions and the
 * order and formatting of timing rows. Messages are read through the Inbox helper from
 * RoomServiceTests, which discards non-matching messages, so each Next call depends on the order
 * in which messages arrive.
 */
using BridaLor.Tests.Support;
using DalraTor;
using Xunit;
using Inbox = BridaLor.Tests.Broadcast.RoomServiceTests.Inbox;

namespace BridaLor.Tests.Broadcast;

public class RaceControlRoomTests
{
    /// <summary>
    /// Returns only after both sides have seen a presence message with two members, so anything
    /// sent afterwards reaches a room both have joined.
    /// </summary>
    static async Task<(RoomService Owner, RoomService Guest, Inbox OwnerInbox, Inbox GuestInbox)> OpenRoomAsync(StandInServerProcess server)
    {
        var owner = new RoomService();
        var guest = new RoomService();
        var ownerInbox = new Inbox(owner);
        var guestInbox = new Inbox(guest);
        await owner.CreateRoomAsync(server.BaseAddress.ToString(), "Anna", "Testlauf", "Reko-Leiter");
        // The guest needs the room code and access code that the owner's CreateRoomAsync produced.
        await guest.JoinRoomAsync(server.BaseAddress.ToString(), owner.RoomCode, owner.AccessCode, "Ben", "Rennkommission");
        ownerInbox.Next(message => message.Type == "presence" && message.Members?.Count == 2);
        guestInbox.Next(message => message.Type == "presence" && message.Members?.Count == 2);
        return (owner, guest, ownerInbox, guestInbox);
    }

    [Fact]
    public async Task AnAssignmentFromAnotherMemberIsMergedByRevisionAndAStaleOneRefused()
    {
        using var server = new StandInServerProcess();
        var (owner, guest, ownerInbox, _) = await OpenRoomAsync(server);
        await using var _owner = owner;
        await using var _guest = guest;
        // The owner's local copy of the incident at revision 0, against which incoming reviews are
        // compared.
        var ownerCopy = new IncidentItem { Id = "INC-001", Status = "NEU" };

        // CompareReviewRevision with ExpectedReviewRevision 0 makes the change conditional on the
        // incident still being at revision 0, which holds for this first change.
        await guest.SendAsync(new RoomMessage
        {
            Type = "assignment", Sender = "Ben", Incident = new IncidentItem { Id = "INC-001", AssignedTo = "Ben", Status = "PRÜFUNG" },
            CompareReviewRevision = true, ExpectedReviewRevision = 0
        });
        var merged = ownerInbox.Next(message => message.Type == "assignment").Incident!;
        // Accepting the change raises the revision from 0 to 1, so the merged copy arrives with
        // ReviewRevision 1.
        Assert.Equal(1, merged.ReviewRevision);
        Assert.True(IncidentConcurrencyPolicy.ShouldApplyReview(ownerCopy, merged));
        // Recording the accepted revision locally is what lets the next check reject an older
        // copy.
        ownerCopy.ReviewRevision = merged.ReviewRevision;
        // An older copy arriving late does not overwrite the newer review.
        Assert.False(IncidentConcurrencyPolicy.ShouldApplyReview(ownerCopy, new IncidentItem { Id = "INC-001" }));

        // The owner's change was made on revision 0, which Ben's change has already replaced.
        await owner.SendAsync(new RoomMessage
        {
            Type = "assignment", Sender = "Anna", Incident = new IncidentItem { Id = "INC-001", AssignedTo = "Anna", Status = "ZUGEWIESEN" },
            CompareReviewRevision = true, ExpectedReviewRevision = 0
        });
        // The refusal comes back to the owner as a delivery-error message, and LastDeliveryError
        // names the incident.
        ownerInbox.Next(message => message.Type == "delivery-error");
        Assert.Contains("INC-001", owner.LastDeliveryError);
    }

    [Fact]
    public void AnUnrevisionedDecisionDoesNotReplaceAClosedOne()
    {
        var closed = new IncidentItem { Status = "ENTSCHIEDEN", Decision = "Verwarnung" };
        // An update without a DecisionRevision must not replace the decision of a closed incident,
        // a revisioned one may, and an incident still in review takes any decision.
        Assert.False(IncidentConcurrencyPolicy.ShouldApplyDecision(closed, new IncidentItem { Decision = "Durchfahrtsstrafe" }));
        Assert.True(IncidentConcurrencyPolicy.ShouldApplyDecision(closed, new IncidentItem { DecisionRevision = 1 }));
        Assert.True(IncidentConcurrencyPolicy.ShouldApplyDecision(new IncidentItem { Status = "PRÜFUNG" }, new IncidentItem()));
    }

    [Fact]
    public async Task AnAdminCommandFromAStewardReachesTheHostAndItsResultComesBack()
    {
        using var server = new StandInServerProcess();
        var (owner, guest, ownerInbox, guestInbox) = await OpenRoomAsync(server);
        await using var _owner = owner;
        await using var _guest = guest;
        // The owner's machine runs iRacing and accepts remote commands, as its workspace announces.
        await owner.SendAsync(new RoomMessage { Type = "iracing-capability", Sender = "Anna", IRacingConnected = true, RemoteCommandsEnabled = true });
        // The guest waits until presence marks a member as host with remote commands enabled
        // before sending its request.
        guestInbox.Next(message => message.Type == "presence" && message.Members!.Any(member => member.IsIRacingHost && member.RemoteCommandsEnabled));
        Assert.True(owner.IsIRacingHost);
        Assert.False(guest.IsIRacingHost);

        // A fresh request id lets the result be matched to this request.
        var requestId = Guid.NewGuid().ToString("N");
        await guest.SendAsync(new RoomMessage { Type = "admin-command-request", Sender = "Ben", Command = "!black #12 D", RequestId = requestId });
        var request = ownerInbox.Next(message => message.Type == "admin-command-request");
        // SenderId carries the guest's participant id as set by the relay; the sent message
        // carried only a Sender name.
        Assert.Equal(guest.LocalParticipantId, request.SenderId);
        // The host checks the role the relay stamped on the request, not one the sender claims.
        Assert.True(IRacingCommandPolicy.IsAuthorized(request.SenderRole, request.Command));
        await owner.SendAsync(new RoomMessage { Type = "admin-command-result", Sender = "Anna", Command = request.Command, RequestId = request.RequestId, Success = true, Text = "Gesendet" });

        var result = guestInbox.Next(message => message.Type == "admin-command-result");
        Assert.True(result.SenderIsIRacingHost);
        Assert.Equal(requestId, result.RequestId);
        Assert.True(result.Success);
    }

    [Fact]
    public void TimingRowsFollowPositionWithClassGapsLappedCarsAndThePitLast()
    {
        static RaceCarItem Car(string number, int position, int classPosition, string carClass, int lap, double distance, double f2 = -1, bool pit = false, double last = 0) => new()
        {
            Number = number, Driver = "Fahrer " + number, Position = position, ClassPosition = classPosition, CarClass = carClass,
            Lap = lap, LapDistance = distance, F2Time = f2, OnPitRoad = pit, LastLapTime = last, BestLapTime = 100
        };
        var snapshot = new RaceControlSnapshot(true, "Spa", "spa", 19, 2, 600, 1200, -1, "Racing", "Green", true, "NotPacing",
        [
            Car("7", 0, 0, "GT3", 3, 0.10, pit: true),
            Car("33", 3, 2, "GT3", 4, 0.20),
            Car("12", 1, 1, "GT3", 5, 0.40, f2: 0, last: 83.456),
            Car("5", 2, 1, "GT4", 5, 0.30, f2: 4),
            Car("44", 4, 2, "GT4", 5, 0.28, f2: 5.25)
        ]);

        var rows = RaceTimingService.BuildRows(snapshot);

        // Rows follow overall position, except that car 7 with position 0 and on pit road comes
        // last even though 0 would sort first.
        Assert.Equal(["12", "5", "33", "44", "7"], rows.Select(row => row.Number));
        // The leader's gap shows FÜHREND, and its last lap of 83.456 seconds is formatted as
        // 1:23.456; car 5's last lap of 0 shows as a dash.
        Assert.Equal("FÜHREND", rows[0].Gap);
        Assert.Equal("1:23.456", rows[0].Last);
        Assert.Equal("—", rows[1].Last);
        // Car 33 is on lap 4 while GT3 leader car 12 is on lap 5, so its gap is one lap, +1 R, and
        // the Position column shows its class position 2 padded to 02.
        Assert.Equal("+1 R", rows[2].Gap);
        Assert.Equal("02", rows[2].Position);
        // Car 44's F2Time of 5.25 against 4 for car 5, the car ahead of it in GT4, gives 5.25 - 4
        // = 1.25, shown with three decimals as +1.250.
        Assert.Equal("+1.250", rows[3].Gap);
        // Position 0 is shown as 00, and being on pit road shows BOX.
        Assert.Equal(("00", "BOX"), (rows[4].Position, rows[4].Pit));
    }
}
