/*
 * Covers the helpers behind the pitwall page on plain records, with no window: snapping and
 * clamping of widget placements, saving the portrait and landscape arrangements together, and the
 * check that decides whether remote pit commands may be sent.
 */
using System.IO;
using BridaLor.Pitwall;
using BridaLor.Vision.Telemetry;
using Xunit;

namespace BridaLor.Tests.Pitwall;

public class PitwallPageTests
{
    [Fact]
    public void MoveAndResizeSnapToANeighbourEdgeOrTheGridAndPlacementsStayOnTheCanvas()
    {
        var others = new[] { new PitwallWidgetPlacement(200, 0, 300, 100) };
        // The right edge 195 snaps to the neighbour's left edge at 200, and the bottom edge 94 to
        // the neighbour's bottom at 100.
        var resized = PitwallLayoutTools.Snap(new PitwallWidgetPlacement(0, 0, 195, 94), others, resize: true);
        Assert.Equal(new PitwallWidgetPlacement(0, 0, 200, 100), resized);
        // Edges with no neighbour in reach go to the 8-px grid.
        var far = PitwallLayoutTools.Snap(new PitwallWidgetPlacement(0, 300, 150, 94), others, resize: true);
        // The right edge 150 rounds to 152 and the bottom edge 394 to 392, so the height becomes
        // 92.
        Assert.Equal(new PitwallWidgetPlacement(0, 300, 152, 92), far);
        // A move snaps the edge that has a neighbour within reach, the other axis to the grid.
        Assert.Equal(new PitwallWidgetPlacement(0, 296, 150, 94), PitwallLayoutTools.Snap(new PitwallWidgetPlacement(7, 299, 150, 94), others, resize: false));
        // Normalize moves a negative x to 0, replaces NaN with 0, raises the width to Map's
        // minimum of 240 and caps the height at 6000.
        Assert.Equal(new PitwallWidgetPlacement(0, 0, 240, 6000), new PitwallWidgetPlacement(-5, double.NaN, 50, 9000).Normalize("Map"));
        // Time's minimum size is 120 by 40.
        Assert.Equal(new PitwallWidgetPlacement(0, 0, 120, 40), new PitwallWidgetPlacement(0, 0, 50, 10).Normalize("Time"));
    }

    [Fact]
    public void PortraitSwapKeepsBothArrangementsThroughTheSavedLayout()
    {
        var landscape = new PitwallWidgetPlacement(0, 54, 700, 350);
        var portrait = new PitwallWidgetPlacement(0, 54, 860, 360);
        var layout = new PitwallLayoutSettings { Widgets = new() { ["Map"] = landscape }, AlternateWidgets = new() { ["Map"] = portrait } };
        // The page swaps the lists when the workspace narrows below 900 px, as here.
        var swapped = layout with { Portrait = true, Widgets = layout.AlternateWidgets, AlternateWidgets = layout.Widgets };
        string path = Path.Combine(Path.GetTempPath(), "pitwall-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            swapped.Write(path);
            // Write and Read keep Portrait and both lists, so after the swap the portrait
            // arrangement is active and the landscape one waits in AlternateWidgets.
            var read = PitwallLayoutSettings.Read(path);
            Assert.True(read.Portrait);
            Assert.Equal(portrait, read.Widgets["Map"]);
            Assert.Equal(landscape, read.AlternateWidgets["Map"]);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void RemotePitIsDrivenOnlyFromAFreshFrameOfTheDriverInTheCar()
    {
        var now = new DateTime(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        var driver = new VisionDriverInfo(3, "Anna", "7", 1, "GT3", 0, 2000, "A", "", 1, 1, false, false, 100, 0, 0, "Anna", "", "Car", "");
        var session = VisionSessionSnapshot.Empty with { Drivers = new Dictionary<int, VisionDriverInfo> { [3] = driver }, SessionIdentity = "1:2:3" };
        var frame = VisionTelemetryFrame.Disconnected with { IsConnected = true, PlayerCarIdx = 3, TimestampUtc = now };
        frame.LocalIsInCar = true;
        Assert.True(PitwallRemotePit.CanDrive(session, frame, now));
        // CanDrive needs a frame younger than the three seconds given here, a session identity,
        // the player's car among the session drivers and LocalIsInCar set.
        Assert.False(PitwallRemotePit.CanDrive(session, frame, now.AddSeconds(3)));
        Assert.False(PitwallRemotePit.CanDrive(session with { SessionIdentity = "" }, frame, now));
        Assert.False(PitwallRemotePit.CanDrive(session, frame with { PlayerCarIdx = 4 }, now));
        // The with-expression copies the frame, so clearing LocalIsInCar on the copy leaves frame
        // untouched.
        var spectator = frame with { }; spectator.LocalIsInCar = false;
        Assert.False(PitwallRemotePit.CanDrive(session, spectator, now));
    }
}
