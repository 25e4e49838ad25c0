/*
 * Runs the telemetry manager against a scripted SDK feed and checks what comes out. Samples become
 * unified data and overlay frames, and session info becomes the session snapshot. The tests also
 * cover the status strings and sim commands of the pit wall camera, replay and pit controls, the
 * report of a lost sim and the pit wall's high sample rate. Each test builds a Sim, which
 * subscribes to every manager event before starting it, and reads back the commands sent through
 * the feed's shared call log.
 */
using BridaLor.Pitwall;
using BridaLor.Telemetry;
using BridaLor.Vision.Telemetry;
using SVappsLAB.iRacingTelemetrySDK;
using Xunit;

namespace BridaLor.Tests.Telemetry;

/// <summary>
/// Drives the real TelemetryManager and IRacingTelemetryProvider through the SDK stand-in's feed.
/// The feed is one per process, so these tests stay in one class and run one after another; the
/// class runs apart from the others because the clock test changes the machine's time zone.
/// </summary>
[Collection(nameof(TelemetryTests))]
[CollectionDefinition(nameof(TelemetryTests), DisableParallelization = true)]
public class TelemetryTests
{
    /// <summary>
    /// Built from session id 100, subsession 200 and current session number 2 in SessionInfo;
    /// commands naming this identity are accepted.
    /// </summary>
    private const string Session = "100:200:2";

    private static TelemetrySessionInfo SessionInfo() => new()
    {
        SessionInfo = new() { CurrentSessionNum = 2, Sessions = [new() { SessionNum = 2, SessionType = "Race",
            ResultsPositions = [new() { CarIdx = 3, Position = 0, ClassPosition = 0, FastestTime = 91.5f, LastTime = -1 }] }] },
        DriverInfo = new() { DriverCarIdx = 1, Drivers =
        [
            new() { CarIdx = 1, UserName = "Anna Berg", AbbrevName = " ", CarNumber = "7", IRating = 2100 },
            new() { CarIdx = 3, UserName = "Carl Dahl", AbbrevName = "C. Dahl", CarNumber = "12" },
            new() { CarIdx = 5, UserName = "Eva Falk", CarNumber = "21" },
        ] },
        WeekendInfo = new() { SessionID = 100, SubSessionID = 200, TrackName = "spa", TrackLength = "7.00 km",
            WeekendOptions = new() { IncidentLimit = "17 x" } },
        CameraInfo = new() { Groups = [new() { GroupNum = 4, GroupName = "TV1", Cameras = [new() { CameraNum = 1, CameraName = "Main" }] },
                                       new() { GroupNum = 70000, GroupName = "Bad", Cameras = [new() { CameraNum = 1, CameraName = "x" }] }] },
    };

    /// <summary>
    /// The camera looks at car 3 through group 4, camera 1, which every camera command below
    /// reuses; by CarIdxPosition car 3 runs first, car 1 second and car 5 third.
    /// </summary>
    private static TelemetryData Frame(double sessionTime, bool driverInCar = false) => new()
    {
        SessionTime = sessionTime, SessionNum = 2, PlayerCarIdx = 1, CamCarIdx = 3, CamGroupNumber = 4, CamCameraNumber = 1,
        IsOnTrack = driverInCar, CarIdxPosition = [0, 2, 0, 1, 0, 3],
    };

    private sealed class Sim : IAsyncDisposable
    {
        public readonly TelemetryManager Manager = new();
        public readonly List<UnifiedTelemetryData> Data = [];
        public readonly List<VisionTelemetryFrame> Frames = [];
        public readonly List<VisionSessionSnapshot> Sessions = [];
        public readonly List<(string, bool)> States = [];
        /// <summary>
        /// SimControlCalls is one log for the whole process, so its count at construction marks
        /// where this Sim's calls begin.
        /// </summary>
        private readonly int _calls = TelemetryFeed.SimControlCalls.Count;

        public Sim()
        {
            Manager.TelemetryUpdated += d => { lock (Data) Data.Add(d); };
            Manager.VisionTelemetryUpdated += f => { lock (Frames) Frames.Add(f); };
            Manager.VisionSessionUpdated += s => { lock (Sessions) Sessions.Add(s); };
            Manager.ProviderConnectionStateChanged += (game, connected) => { lock (States) States.Add((game, connected)); };
        }

        public IEnumerable<string> Calls => TelemetryFeed.SimControlCalls.Skip(_calls);

        public static async Task<Sim> ConnectedAsync(bool driverInCar = false)
        {
            var sim = new Sim();
            await sim.Manager.StartAsync();
            TelemetryFeed.Send(SessionInfo());
            TelemetryFeed.Send(Frame(120, driverInCar));
            // Waiting for the first overlay frame lets both the session info and the 120 s sample
            // through before the test reads them.
            Until(() => sim.Frames.Count == 1);
            return sim;
        }

        public ValueTask DisposeAsync() => Manager.DisposeAsync();
    }

    /// <summary>
    /// Polls every 5 ms and fails the test once 5 seconds pass without the condition holding.
    /// </summary>
    private static void Until(Func<bool> condition)
    {
        var end = DateTime.UtcNow.AddSeconds(5);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            Thread.Sleep(5);
        }
    }

    [Fact]
    public async Task FrameGivesUnifiedTelemetryAndTheOverlayFrame()
    {
        await using var sim = new Sim();
        await sim.Manager.StartAsync();
        TelemetryFeed.Send(new TelemetryData
        {
            Speed = 50, RPM = 7200, Gear = -1, Throttle = 0.4f, Brake = 1.3f, Clutch = 0.25f, IsOnTrackCar = true,
            LFtempCL = 80, LFtempCM = float.NaN, LFtempCR = 90, RRtempCL = -200,
        });
        Until(() => sim.Frames.Count == 1);

        var data = sim.Manager.CurrentData;
        Assert.True(data.IsConnected && data.IsOnTrack);
        Assert.Equal("iRacing", data.GameName);
        // Speed 50 m/s becomes 180 km/h, brake 1.3 is clamped to 1.0 and clutch 0.25 comes out as
        // 0.75. The left front averages 80 and 90 past the NaN, while the right rear, with only
        // -200 and zeros, gives NaN.
        Assert.Equal(180, data.SpeedKmh, 3);
        Assert.Equal((7200.0, -1, 0.4, 1.0), (data.Rpm, data.Gear, Math.Round(data.Throttle, 3), data.Brake));
        var frame = sim.Frames[0];
        Assert.Equal(85f, frame.LeftFrontTireTemperature);
        Assert.True(float.IsNaN(frame.RightRearTireTemperature));
        Assert.Equal(0.75f, frame.ClutchInput);
        Assert.Equal([("iRacing", true)], sim.States);
    }

    [Fact]
    public async Task SessionInfoGivesTheSnapshotWithItsDrivers()
    {
        await using var sim = await Sim.ConnectedAsync();

        var session = sim.Manager.CaptureVision().Session;
        Assert.Same(sim.Sessions.Single(), session);
        // The incident limit "17 x" parses to 17 and the track length "7.00 km" to 7000 m.
        Assert.Equal((Session, 1, true, 17, 7000.0), (session.SessionIdentity, session.PlayerCarIdx, session.IsRaceSession,
            session.IncidentLimit, session.TrackLengthMeters));
        Assert.Equal([1, 3, 5], session.Drivers.Keys.Order());
        // Car 1's blank abbreviation falls back to its user name, and with no result row its
        // session position stays 0.
        Assert.Equal(("Anna Berg", 0), (session.Drivers[1].DisplayName, session.Drivers[1].SessionPosition));
        // Car 3's result row has position and class position 0, reported as 1, and its last time
        // of -1 is reported as 0.
        Assert.Equal(("C. Dahl", 1, 1, 91.5, 0.0), (session.Drivers[3].DisplayName, session.Drivers[3].SessionPosition,
            session.Drivers[3].SessionClassPosition, session.Drivers[3].SessionBestLapTimeSeconds, session.Drivers[3].SessionLastLapTimeSeconds));
        Assert.Equal([new PitwallCameraChoice(4, 1, "TV1 · Main")], sim.Manager.CapturePitwallCameras());
    }

    [Fact]
    public async Task InGameClockIsTheSessionsTimeOfDayWhateverTheMachinesTimeZone()
    {
        string? zone = Environment.GetEnvironmentVariable("TZ");
        Environment.SetEnvironmentVariable("TZ", "Europe/Berlin");
        // TimeZoneInfo caches the local zone, so the cache is cleared for the TZ change to take
        // effect, and again after restoring it.
        TimeZoneInfo.ClearCachedData();
        try
        {
            await using var sim = new Sim();
            await sim.Manager.StartAsync();
            var info = SessionInfo();
            (info.WeekendInfo!.WeekendOptions!.TimeOfDay, info.WeekendInfo.WeekendOptions.Date) = ("2:07 pm", new DateTime(2026, 5, 1));
            TelemetryFeed.Send(info);
            TelemetryFeed.Send(Frame(120));
            Until(() => sim.Frames.Count == 1);

            // The weekend's 2:07 pm on its date becomes 14:07, with no offset for the Berlin zone
            // applied.
            Assert.Equal(new DateTime(2026, 5, 1, 14, 7, 0), sim.Sessions.Single().InGameStart);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
        }
    }

    [Fact]
    public async Task CameraCommandPassesThePolicyAndReachesTheSim()
    {
        await using var sim = await Sim.ConnectedAsync();

        // An identity with session number 1 instead of 2 is refused as a changed session. Car
        // index 5 with number 99 instead of its 21 is refused as not in this session, and neither
        // refusal reaches the sim.
        Assert.Equal("Die iRacing-Sitzung hat gewechselt.", sim.Manager.SwitchPitwallCamera(5, "21", "100:200:1"));
        Assert.Equal("Fahrzeug ist nicht in dieser Sitzung.", sim.Manager.SwitchPitwallCamera(5, "99", Session));
        Assert.Empty(sim.Calls);
        Assert.Equal("Kamerawechsel auf #21 an iRacing gesendet.", sim.Manager.SwitchPitwallCamera(5, "21", Session));
        // A second car switch straight after the first is refused as pending and sends nothing,
        // while the NextCar and Faster commands after it still go out.
        Assert.Equal("Kamerawechsel wird bereits angefordert.", sim.Manager.SwitchPitwallCamera(1, "7", Session));
        // The camera is on car 3 (position 1); the next car by position is car 1 (position 2).
        Assert.Equal("Kamerabefehl an iRacing gesendet.", sim.Manager.ControlPitwallCamera("NextCar", Session));
        Assert.Equal("Kamera nicht verfügbar.", sim.Manager.ControlPitwallCamera("Camera", Session, 70000, 1));
        Assert.Equal("Kamerabefehl an iRacing gesendet.", sim.Manager.ControlPitwallCamera("Faster", Session));
        // Switches keep the current group 4 and camera 1 and name cars by number, 21 for car 5 and
        // 7 for car 1; Faster sets play speed 2.
        Assert.Equal(["Camera.SwitchToCar(21,4,1)", "Camera.SwitchToCar(7,4,1)", "Replay.SetPlaySpeed(2,False)"], sim.Calls);
    }

    [Fact]
    public async Task CameraIsRefusedWhileTheDriverHereIsInTheCar()
    {
        await using var sim = await Sim.ConnectedAsync(driverInCar: true);

        // The frame has the player's car on track, so the command is refused before anything is
        // sent.
        Assert.Equal("Kamerasteuerung ist gesperrt, solange hier jemand fährt.", sim.Manager.SwitchPitwallCamera(5, "21", Session));
        Assert.Empty(sim.Calls);
    }

    [Fact]
    public async Task ReplayJumpSeeksBeforeTheEventAndReturnsToTheLiveCamera()
    {
        await using var sim = await Sim.ConnectedAsync();

        // An event at 130 s, later than the current sample's 120 s, gets no replay time.
        Assert.Equal("Für dieses Ereignis gibt es keine Replay-Zeit.", sim.Manager.ReplayPitwallEvent(
            new PitwallEvent("", "#21", "", "", "") { Number = "21", SessionIdentity = Session, SessionNumber = 2, SessionTime = 130 }));
        Assert.StartsWith("Replay angefordert", sim.Manager.ReplayPitwallEvent(
            new PitwallEvent("", "#21", "", "", "") { Number = "21", SessionIdentity = Session, SessionNumber = 2, SessionTime = 100.5 }));
        Assert.Equal("Zurück zu Live angefordert.", sim.Manager.ReturnPitwallLive(Session));
        // Replay switches to #21, seeks session 2 to 96500 ms, 4 s before the 100.5 s event, and
        // plays at speed 1. Going live seeks to the end and returns to number 12, the last
        // sample's camera car 3.
        Assert.Equal(["Camera.SwitchToCar(21,4,1)", "Replay.SearchSessionTime(2,96500)", "Replay.SetPlaySpeed(1,False)",
            "Replay.Search(ToEnd)", "Replay.SetPlaySpeed(1,False)", "Camera.SwitchToCar(12,4,1)"], sim.Calls);
    }

    [Fact]
    public async Task PitServiceGoesOnlyToTheCarDrivenHere()
    {
        await using var sim = await Sim.ConnectedAsync(driverInCar: true);
        TeamPitRequest Request(string number) => new("r1", "m1", "g", Session, number, "Anna Berg", 120, 20, true, true, null);

        // Number 12 is not the player's car 1 (number 7), so it is refused with no call; the
        // accepted request turns fuel 20 and its two flags into fuel, a tyre change and fast
        // repair.
        Assert.Equal("rejected", sim.Manager.ApplyPitwallPitCommand(Request("12")));
        Assert.Equal("sent", sim.Manager.ApplyPitwallPitCommand(Request("7")));
        Assert.Equal(["Pit.Fuel(20)", "Pit.ChangeAllTires()", "Pit.FastRepair()"], sim.Calls);
    }

    [Fact]
    public async Task LosingTheSimReportsDisconnected()
    {
        await using var sim = await Sim.ConnectedAsync();

        // Closing the feed makes the manager publish a second, disconnected frame; the game name
        // stays, the connection state turns false and commands are refused.
        TelemetryFeed.Close();
        Until(() => sim.Frames.Count == 2);

        Assert.Equal("iRacing", sim.Manager.CurrentData.GameName);
        Assert.Equal([("iRacing", true), ("iRacing", false)], sim.States);
        Assert.False(sim.Manager.CaptureVision().Frame.IsConnected);
        Assert.Equal("Keine aktuelle iRacing-Verbindung.", sim.Manager.SwitchPitwallCamera(5, "21", Session));
        Assert.Empty(sim.Calls);
    }

    [Fact]
    public async Task HighRateStaysOnWhileAnyPitwallConsumerRemains()
    {
        await using var sim = await Sim.ConnectedAsync();
        // Two enables and one release leave one pit wall consumer, so high rate stays on and both
        // 121 and 122 reach the overlay frame.
        sim.Manager.SetPitwallHighRate(true);
        sim.Manager.SetPitwallHighRate(true);
        sim.Manager.SetPitwallHighRate(false);

        // A second sample right after the first is not due for the overlays, only for the pit wall.
        TelemetryFeed.Send(Frame(121));
        TelemetryFeed.Send(Frame(122));
        Until(() => sim.Data.Count == 3);
        Assert.Equal(122, sim.Manager.CaptureVision().Frame.SessionTime);

        // Releasing the last consumer turns high rate off. After the pause 123 is due for the
        // overlays, while 124 right behind it only reaches unified data, for five samples in all.
        sim.Manager.SetPitwallHighRate(false);
        sim.Manager.SetPitwallHighRate(false);
        Thread.Sleep(20);
        TelemetryFeed.Send(Frame(123));
        TelemetryFeed.Send(Frame(124));
        Until(() => sim.Data.Count == 5);
        Assert.Equal(123, sim.Manager.CaptureVision().Frame.SessionTime);
    }
}
