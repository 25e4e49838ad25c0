using DalraTor;
using SVappsLAB.iRacingTelemetrySDK;
using Xunit;

// The SDK stand-in's feed is one per process; the telemetry tests and these read it in turn.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BridaLor.Tests.Broadcast;

public class RaceControlServiceTests
{
    static TelemetryData Frame(double time, float distance, TrackLocation surface) => new()
    {
        SessionNum = 2, SessionTime = time, SessionState = SessionState.Racing, SessionFlags = SessionFlags.Green, PitsOpen = true,
        PaceMode = PaceMode.NotPacing, CarIdxLapDistPct = [distance], CarIdxTrackSurface = [surface], CarIdxLap = [3],
        CarIdxPosition = [1], CarIdxOnPitRoad = [false]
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
        TelemetryFeed.Send(new TelemetrySessionInfo
        {
            WeekendInfo = new WeekendInfoData { TrackName = "spa", TrackConfigName = "gp", TrackDisplayName = "Spa", TrackLength = "7.00 km", SubSessionID = 4711 },
            DriverInfo = new DriverInfoData { Drivers = [new DriverData { CarIdx = 0, CarNumber = "12", UserName = "Max Muster" }] }
        });
        TelemetryFeed.Send(Frame(100.0, 0.50f, TrackLocation.OnTrack));
        Assert.True(snapshots.TryTake(out var snapshot, TimeSpan.FromSeconds(10)));
        Assert.Equal("Racing", snapshot.SessionState);
        Assert.Equal("iracing|4711|spa|gp|2", snapshot.SessionKey);
        Assert.Equal("12", Assert.Single(snapshot.Cars).Number);

        TelemetryFeed.Send(Frame(100.5, 0.51f, TrackLocation.OffTrack));
        Assert.True(incidents.TryTake(out var incident, TimeSpan.FromSeconds(10)));
        Assert.Equal("Off Track", incident.Type);
        Assert.Equal("iRacing Live", incident.Source);
        Assert.Equal("12", incident.CarNumber);
        Assert.Equal(100.5, incident.SessionTimeSeconds);

        Assert.True(service.ExecuteReplayControl(new ReplayControlCommand { Incident = incident, PreRollSeconds = 5 }).Sent);
        Assert.Contains("Replay.SearchSessionTime(2,95500)", TelemetryFeed.SimControlCalls);
        Assert.False(service.ExecuteReplayControl(new ReplayControlCommand { Incident = new IncidentItem { SessionKey = "iracing|1|x|1" } }).Sent);
    }
}
