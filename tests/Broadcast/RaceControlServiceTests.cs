/*
 * Drives IRacingRaceControlService with frames pushed through TelemetryFeed and checks what it
 * raises: snapshots of session and cars, an off-track incident, stopped-car incidents and a flag
 * change, plus replay control that seeks to an incident. Each test starts the service, sends
 * session info first so car indexes resolve to drivers, and then sends telemetry frames. Events
 * arrive on another thread, so they are gathered in thread-safe collections and awaited with a
 * timeout. Frame fills only car index 0 for lap, position, pit and last lap.
 */
using DalraTor;
using SVappsLAB.iRacingTelemetrySDK;
using Xunit;

// The SDK stand-in's feed is one per process; the telemetry tests and these read it in turn.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BridaLor.Tests.Broadcast;

public class RaceControlServiceTests
{
    static TelemetryData Frame(double time, float[] distances, TrackLocation[] surfaces, SessionFlags flags = SessionFlags.Green) => new()
    {
        SessionNum = 2, SessionTime = time, SessionState = SessionState.Racing, SessionFlags = flags, PitsOpen = true,
        PaceMode = PaceMode.NotPacing, CarIdxLapDistPct = distances, CarIdxTrackSurface = surfaces, CarIdxLap = [3],
        CarIdxPosition = [1], CarIdxOnPitRoad = [false], CarIdxLastLapTime = [139.002f]
    };

    static TelemetrySessionInfo Session(params DriverData[] drivers) => new()
    {
        WeekendInfo = new WeekendInfoData { TrackName = "spa", TrackConfigName = "gp", TrackDisplayName = "Spa", TrackLength = "7.00 km", SubSessionID = 4711 },
        DriverInfo = new DriverInfoData { Drivers = [.. drivers] }
    };

    [Fact]
    public async Task AFedFrameGivesASnapshotAndAnOffTrackCarAnIncident()
    {
        await using var service = new IRacingRaceControlService();
        var snapshots = new System.Collections.Concurrent.BlockingCollection<RaceControlSnapshot>();
        var incidents = new System.Collections.Concurrent.BlockingCollection<IncidentItem>();
        service.SnapshotUpdated += snapshots.Add;
        service.IncidentDetected += incidents.Add;
        service.Start();
        TelemetryFeed.Send(Session(new DriverData { CarIdx = 0, CarNumber = "12", UserName = "Max Muster", FlairName = "Germany", ClubName = "DE-AT-CH" }));
        TelemetryFeed.Send(Frame(100.0, [0.50f], [TrackLocation.OnTrack]));
        Assert.True(snapshots.TryTake(out var snapshot, TimeSpan.FromSeconds(10)));
        Assert.Equal("Racing", snapshot.SessionState);
        // The key combines the subsession id, track name, track config and session number from the
        // session info and frame.
        Assert.Equal("iracing|4711|spa|gp|2", snapshot.SessionKey);
        var car = Assert.Single(snapshot.Cars);
        Assert.Equal("12", car.Number);
        // The Driver Card's flag provider reads the hub's "Flair|Club" form; the timing table shows the lap to the millisecond.
        Assert.Equal("Germany|DE-AT-CH", car.Country);
        // A last lap of 139.002 seconds formats as 2:19.002.
        Assert.Equal("2:19.002", RaceTimingService.BuildRows(snapshot)[0].Last);

        // Half a second later the same car leaves the track surface, which must raise one Off
        // Track incident stamped with that frame's session time.
        TelemetryFeed.Send(Frame(100.5, [0.51f], [TrackLocation.OffTrack]));
        Assert.True(incidents.TryTake(out var incident, TimeSpan.FromSeconds(10)));
        Assert.Equal("Off Track", incident.Type);
        Assert.Equal("iRacing Live", incident.Source);
        Assert.Equal("12", incident.CarNumber);
        Assert.Equal(100.5, incident.SessionTimeSeconds);

        // With a 5-second pre-roll the replay seeks to 100.5 - 5 = 95.5 seconds, sent as 95500
        // milliseconds in session 2.
        Assert.True(service.ExecuteReplayControl(new ReplayControlCommand { Incident = incident, PreRollSeconds = 5 }).Sent);
        Assert.Contains("Replay.SearchSessionTime(2,95500)", TelemetryFeed.SimControlCalls);
        // An incident from another session key is not replayed.
        Assert.False(service.ExecuteReplayControl(new ReplayControlCommand { Incident = new IncidentItem { SessionKey = "iracing|1|x|1" } }).Sent);
    }

    [Fact]
    public async Task ACarStoppingOnTrackGivesOneIncidentAtStandstillAfterBrakingAndAtWalkingPace()
    {
        await using var service = new IRacingRaceControlService();
        var incidents = new System.Collections.Concurrent.ConcurrentQueue<IncidentItem>();
        var done = new TaskCompletionSource();
        service.IncidentDetected += incidents.Enqueue;
        // Completion is tied to a snapshot at session time 106 or later, so all frames have been
        // processed before the incidents are checked.
        service.SnapshotUpdated += snapshot => { if (snapshot.SessionTime >= 106) done.TrySetResult(); };
        service.Start();
        TelemetryFeed.Send(Session(new DriverData { CarIdx = 0, CarNumber = "33" }, new DriverData { CarIdx = 1, CarNumber = "44" }, new DriverData { CarIdx = 2, CarNumber = "12" }));
        // 60 samples a second at 100 km/h; after one second #33 stops dead, #44 drops to 8 km/h and #12 brakes at 10 m/s².
        double[] speeds = [100, 100, 100];
        double[] distances = [0.1, 0.4, 0.7];
        for (var sample = 0; sample <= 360; sample++)
        {
            var time = 100 + sample / 60.0;
            // From second 101 the speeds become 0, 8 and a value that falls by 36/60 km/h per
            // sample, which is 36 km/h per second or 10 m/s².
            if (time >= 101) speeds = [0, 8, Math.Max(0, speeds[2] - 36 / 60.0)];
            // Converts km/h to fractions of the 7 km lap per sample: dividing by 3600 gives km per
            // second, by 60 gives km per sample, and by 7 gives the lap fraction.
            for (var idx = 0; idx < 3; idx++) distances[idx] += speeds[idx] / 3600 / 60 / 7.0;
            TelemetryFeed.Send(Frame(time, [.. distances.Select(d => (float)d)], [TrackLocation.OnTrack, TrackLocation.OnTrack, TrackLocation.OnTrack]));
        }
        await done.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // Each car gives exactly one incident, so the three car numbers appear once each.
        Assert.Equal(["12", "33", "44"], incidents.Select(incident => incident.CarNumber).Order());
        Assert.All(incidents, incident => Assert.Equal("Stehendes Fahrzeug", incident.Type));
    }

    [Fact]
    public async Task AGreenToYellowChangeWhileLiveGivesAFlagIncident()
    {
        await using var service = new IRacingRaceControlService();
        var snapshots = new System.Collections.Concurrent.BlockingCollection<RaceControlSnapshot>();
        service.SnapshotUpdated += snapshots.Add;
        service.Start();
        TelemetryFeed.Send(Session(new DriverData { CarIdx = 0, CarNumber = "12" }));
        TelemetryFeed.Send(Frame(100.0, [0.50f], [TrackLocation.OnTrack]));
        // The yellow frame follows 0.25 seconds later, and FlagChange compares the two consecutive
        // snapshots.
        TelemetryFeed.Send(Frame(100.25, [0.51f], [TrackLocation.OnTrack], SessionFlags.Yellow));
        Assert.True(snapshots.TryTake(out var green, TimeSpan.FromSeconds(10)));
        Assert.True(snapshots.TryTake(out var yellow, TimeSpan.FromSeconds(10)));

        var incident = RaceSessionEventPolicy.FlagChange(green, yellow);
        Assert.Equal("Flaggen: Yellow", incident?.Type);
    }
}
