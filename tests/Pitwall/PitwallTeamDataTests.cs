/*
 * Checks the two pitwall histories fed from team data: PitwallServiceHistory turns a
 * second-by-second stream of fuel, speed and pit flags into consumption and a list of stops, and
 * PitwallInputHistory keeps another member's driver inputs only when the local member may view the
 * pitwall.
 */
using BridaLor.Pitwall;
using DalraTor.Module.Rooms;
using Xunit;

namespace BridaLor.Tests.Pitwall;

public class PitwallTeamDataTests
{
    private static TeamCarData Car(float fuel, float speed, TeamDriverInputs? inputs = null)
        => new("1:2:3", "Spa", "21", "Drv", "Team", fuel, 5, 0.5f, speed, false, 0, null, null, null, inputs, true, null, null, 100);

    [Fact]
    public void TheServiceHistoryCountsAStopOnceAndAveragesWholeLaps()
    {
        var history = new PitwallServiceHistory();
        // Fuel falls 0.03 and the lap fraction rises 0.01 each second, so a 100 s lap burns 3 L.
        // The car is in the pits from 211 to 240 s, about 29 s, stands still from 215 to 234 s and
        // gains 2 L a second for 10 s, +20, giving one stop.
        for (int t = 0; t <= 240; t++)
        {
            bool pit = t > 210;
            float fuel = t <= 215 ? 50 - Math.Min(t, 211) * 0.03f : 43.67f + Math.Min(t - 215, 10) * 2;
            var car = Car(fuel, pit && t is >= 215 and < 235 ? 0 : 60);
            history.Observe("1:2:3", "21", "Drv", t, 5 + Math.Min(t, 211) / 100, Math.Min(t, 211) % 100 / 100f, t < 240 && pit, car, true);
        }

        Assert.Equal(3, history.Consumption("21")!.Value, 2);
        var stop = Assert.Single(history.Stops("21"));
        Assert.Equal("Nein", stop.DriverChange);
        Assert.StartsWith("+20", stop.FuelText);
        Assert.StartsWith("29", stop.LaneText);
    }

    [Fact]
    public void AnotherMembersInputsReachOnlyAnEngineerWithThePitwallView()
    {
        var inputs = new TeamDriverInputs(100, "stream", 0.8f, 0, 0, 0.1f, false, true);
        TeamRoomSnapshot Room(bool canView) => new(new TeamState
        {
            ProtocolVersion = 9, SelfId = "e", RoomCode = "R",
            Members = [new TeamMember { Id = "e", Role = "Renningenieur", CanViewPitwall = canView }, new TeamMember { Id = "d", Role = "Fahrer", AgeSeconds = 0.1, Data = Car(40, 200, inputs) }]
        }, true, false, 0.1);
        var history = new PitwallInputHistory();

        // With the view right, the driver's inputs become Latest; without it no samples are kept.
        history.UpdateRoom(Room(true), "1:2:3", "21", "Drv", false, DateTime.UtcNow);
        Assert.Same(inputs, history.Latest);
        history.UpdateRoom(Room(false), "1:2:3", "21", "Drv", false, DateTime.UtcNow);
        Assert.Empty(history.Samples);
    }
}
