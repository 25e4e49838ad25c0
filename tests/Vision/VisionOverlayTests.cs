/*
 * Feeds the overlay calculators hand-built session snapshots and telemetry frames and checks their
 * output. The tests cover standings, relative, the learned track map and its saved copy, fuel,
 * delta to the best lap, Twitch chat parsing and delivery, and the iRating estimate. Driver,
 * Session and Frame build the inputs with the player at car index 0 and one position array used
 * for both overall and class order.
 */
using System.Net.Http.Json;
using BridaLor.Tests.Support;
using BridaLor.Vision;
using BridaLor.Vision.Chat;
using BridaLor.Vision.Delta;
using BridaLor.Vision.Driver;
using BridaLor.Vision.Fuel;
using BridaLor.Vision.Relative;
using BridaLor.Vision.Standings;
using BridaLor.Vision.Telemetry;
using BridaLor.Vision.TrackMap;
using Xunit;

namespace BridaLor.Tests.Vision;

public class VisionOverlayTests
{
    /// <summary>
    /// Car number is the index plus 10, class 1 is GT3 and any other class LMP2, and iRating rises
    /// by 100 per index.
    /// </summary>
    private static VisionDriverInfo Driver(int carIdx, int classId = 1) =>
        new(carIdx, $"Driver {carIdx}", $"{carIdx + 10}", classId, classId == 1 ? "GT3" : "LMP2", 0xFF0000, 2000 + carIdx * 100, "A 3.0", "0x0153db",
            carIdx + 1, carIdx + 1, false, false, 90, 0, 0, $"Full Driver {carIdx}", "Germany", "Car", $"Team {carIdx}");

    private static VisionSessionSnapshot Session(bool race, params VisionDriverInfo[] drivers) =>
        VisionSessionSnapshot.Empty with { PlayerCarIdx = 0, Drivers = drivers.ToDictionary(d => d.CarIdx), IsRaceSession = race, SessionType = race ? "Race" : "Practice", SessionIdentity = "1:1:0" };

    private static VisionTelemetryFrame Frame(float[] distance, int[] laps, int[] positions) =>
        VisionTelemetryFrame.Disconnected with
        {
            IsConnected = true, PlayerCarIdx = 0, CameraCarIdx = 0, SessionTime = 100, CarLapDistancePercent = distance, CarLap = laps,
            OverallPosition = positions, ClassPosition = positions, OnPitRoad = new bool[distance.Length], TimestampUtc = DateTime.UtcNow
        };

    [Fact]
    public void StandingsAreOrderedByPositionWithGapsAndLapsBehindTheLeader()
    {
        var calculator = new StandingsCalculator();
        calculator.UpdateSession(Session(true, Driver(0), Driver(1), Driver(2)));

        // Car 1 leads at lap 5, 0.50. Car 0 at 0.40 on the same lap is 0.1 lap behind, shown as 9
        // s (a 90 s lap), and car 2 at lap 4, 0.30, is 1.2 laps behind, counted as 1.
        var snapshot = calculator.Calculate(Frame([0.40f, 0.50f, 0.30f], [5, 5, 4], [2, 1, 3]), new VisionWidgetSettings());

        Assert.Equal([1, 0, 2], snapshot.Entries.Select(e => e.CarIdx));
        Assert.Equal(0, snapshot.Entries[0].GapToLeaderSeconds, 3);
        Assert.Equal(9, snapshot.Entries[1].GapToLeaderSeconds, 3);
        Assert.Equal(1, snapshot.Entries[2].LapsBehind);
        Assert.True(snapshot.Entries[0].IsPlayer == false && snapshot.Entries[1].IsPlayer);
    }

    [Fact]
    public void StandingsInAMulticlassRaceMeasureGapsToTheClassLeader()
    {
        var calculator = new StandingsCalculator();
        calculator.UpdateSession(Session(true, Driver(0), Driver(1, 2), Driver(2)));

        // Car 1, alone in class 2, leads overall, but gaps run to class 1's leader: car 0 at 0.40
        // has 0, and car 2 at 0.30 is 0.1 lap or 9 s behind.
        var snapshot = calculator.Calculate(Frame([0.40f, 0.90f, 0.30f], [5, 5, 5], [2, 1, 3]), new VisionWidgetSettings());

        Assert.True(snapshot.IsMulticlass);
        Assert.Equal(0, snapshot.Entries.Single(e => e.CarIdx == 0).GapToLeaderSeconds, 3);
        Assert.Equal(9, snapshot.Entries.Single(e => e.CarIdx == 2).GapToLeaderSeconds, 3);
        Assert.Equal(2, snapshot.ClassCarCounts[1]);
    }

    [Fact]
    public void StandingsAreTrimmedToTheVisibleRowsOrToTheLeadersAndTheCarsAroundThePlayer()
    {
        var calculator = new StandingsCalculator();
        calculator.UpdateSession(Session(true, Enumerable.Range(0, 8).Select(carIdx => Driver(carIdx)).ToArray()));
        // The player (car 0) runs fifth of eight.
        var frame = Frame(new float[8], new int[8], [5, 1, 2, 3, 4, 6, 7, 8]);

        var rows = calculator.Calculate(frame, new VisionWidgetSettings { VisibleRows = 3 });
        var focused = calculator.Calculate(frame, new VisionWidgetSettings
        {
            StandingsFocusedLayout = true, StandingsTopCount = 1, StandingsCarsAhead = 1, StandingsCarsBehind = 2, VisibleRows = 3
        });

        Assert.Equal([1, 2, 3], rows.Entries.Select(e => e.OverallPosition));
        // The focused layout keeps five rows despite VisibleRows 3: the top 1, one car ahead of
        // the player in fourth, the player and two behind. The class count still covers all eight
        // cars.
        Assert.Equal([1, 4, 5, 6, 7], focused.Entries.Select(e => e.OverallPosition));
        Assert.Equal(8, focused.ClassCarCounts[1]);
    }

    [Fact]
    public void RelativeShowsCarsAheadAboveAndBehindBelowThePlayer()
    {
        var calculator = new RelativeCalculator();
        calculator.UpdateSession(Session(true, Driver(0), Driver(1), Driver(2)));

        var snapshot = calculator.Calculate(Frame([0.50f, 0.55f, 0.45f], [3, 3, 3], [2, 1, 3]), 7);

        // Car 1 at 0.55 is ahead and listed first with a negative gap, and car 2 at 0.45 is behind
        // and last with a positive one; the player's row is the reference.
        Assert.Equal([1, 0, 2], snapshot.Entries.Select(e => e.CarIdx));
        Assert.True(snapshot.Entries[0].GapSeconds < 0 && snapshot.Entries[2].GapSeconds > 0);
        Assert.True(snapshot.Entries[1].IsReference);
    }

    /// <summary>A lap's samples over the ground, (east, north) in metres around 37° N 121.75° W.</summary>
    private static IEnumerable<VisionTelemetryFrame> Lap(Func<double, (double East, double North)> place, Func<double, bool>? onPitRoad = null) =>
        Enumerable.Range(0, 1000).Select(sample => sample / 1000.0).Select(distance => Frame([(float)distance], [1], [1]) with
        {
            LapDistancePercent = (float)distance, PlayerIsOnTrack = true, PlayerOnPitRoad = onPitRoad?.Invoke(distance) == true,
            Latitude = 37 + place(distance).North / 6371000 * 180 / Math.PI,
            Longitude = -121.75 + place(distance).East / (6371000 * Math.Cos(37 * Math.PI / 180)) * 180 / Math.PI
        });

    [Fact]
    public void TrackMapOfACircularTrackIsRoundWithThePlayerOnIt()
    {
        var calculator = new TrackMapCalculator(Directory.CreateTempSubdirectory("trackmap-").FullName);
        var session = Session(true, Driver(0)) with { TrackName = "circle" };
        var snapshot = TrackMapSnapshot.Disconnected;
        foreach (var frame in Lap(distance => (500 * Math.Cos(2 * Math.PI * distance), 500 * Math.Sin(2 * Math.PI * distance))))
            snapshot = calculator.Calculate(frame, session);

        // 1000 m across fit the canvas's 550 of 650 units: a circle of 275 around the centre.
        Assert.True(snapshot.IsLearnedTrack);
        // Path X is scaled by 1000 units and Y by 650, so each point lies about 275 units from the
        // centre (500, 325).
        Assert.All(snapshot.Path, point => Assert.InRange(Math.Sqrt(Math.Pow(point.X * 1000 - 500, 2) + Math.Pow(point.Y * 650 - 325, 2)), 273, 276));
        var player = Assert.Single(snapshot.Markers);
        // The last sample, at 0.999 of the lap, sits at the east edge: 500 + 275 is 775 of 1000
        // across, halfway down.
        Assert.Equal((0.775, 0.5), (player.Point.X, player.Point.Y), (a, b) => Math.Abs(a.Item1 - b.Item1) < 0.005 && Math.Abs(a.Item2 - b.Item2) < 0.005);
    }

    [Fact]
    public void TrackMapLearnsThePitLaneFromAPitVisitAndNumbersTheCornersInDrivingOrder()
    {
        // An 800 m square driven anticlockwise from the middle of its south side; the pit lane runs
        // 30 m inside that side, from 0.93 of the second lap to 0.07 of the third.
        static (double, double) Square(double distance)
        {
            // The 3200 m perimeter starts at (0, -400) and runs east, then north along x 400, west
            // along y 400, south along x -400 and back east to the start.
            double s = distance * 3200;
            return s < 400 ? (s, -400) : s < 1200 ? (400, s - 800) : s < 2000 ? (1600 - s, 400) : s < 2800 ? (-400, 2400 - s) : (s - 3200, -400);
        }
        static (double, double) Pit(double distance) => distance is > 0.93 or < 0.07 ? (Square(distance).Item1, -370) : Square(distance);
        string folder = Directory.CreateTempSubdirectory("trackmap-").FullName;
        var calculator = new TrackMapCalculator(folder);
        var session = Session(true, Driver(0)) with { TrackName = "square", TurnCount = 4 };
        var snapshot = TrackMapSnapshot.Disconnected;
        // One plain lap, then a lap flagged on pit road after 0.93, then the first 200 samples of
        // a third lap flagged before 0.07, so one pit visit spans the line.
        foreach (var frame in Lap(Square).Concat(Lap(Pit, distance => distance > 0.93)).Concat(Lap(Pit, distance => distance < 0.07).Take(200)))
            snapshot = calculator.Calculate(frame, session);

        // The square spans 550 units from (225, 50); the pit lane lies at 370 m south, from its
        // entry in the west to its exit in the east.
        Assert.All(snapshot.PitPath, point => Assert.Equal((50 + 770 * 0.6875) / 650, point.Y, 3));
        // At 0.6875 units per metre, the lane 770 m below the north side lies 579.4 of 650 down;
        // entered at 0.93 and left at 0.07, it starts west of centre and ends east of it.
        Assert.True(snapshot.PitPath[0].X < 0.4 && snapshot.PitPath[^1].X > 0.6);
        Assert.Equal([1, 2, 3, 4], snapshot.Turns.Select(turn => turn.Number));
        // The corners come in driving order: south-east at (775, 600), north-east at (775, 50),
        // then north-west and south-west, each divided by 1000 and 650.
        Assert.Equal([(0.775, 0.923), (0.775, 0.077), (0.225, 0.077), (0.225, 0.923)], snapshot.Turns.Select(turn => (turn.Point.X, turn.Point.Y)),
            (a, b) => Math.Abs(a.Item1 - b.Item1) < 0.005 && Math.Abs(a.Item2 - b.Item2) < 0.005);

        // Saved and loaded again, the map needs no more learning.
        var loaded = new TrackMapCalculator(folder).Calculate(Frame([0.5f], [1], [1]), session);
        // A fresh calculator on the same folder loads the map from disk, so one sample already
        // yields the learned track, pit lane and four turns.
        Assert.Equal((true, snapshot.PitPath.Count, 4), (loaded.IsLearnedTrack, loaded.PitPath.Count, loaded.Turns.Count));
    }

    [Fact]
    public void FuelLapsLeftFollowTheAverageOfCleanLapsAndSkipARefuelledLap()
    {
        var calculator = new FuelCalculator();
        var session = Session(true, Driver(0));
        FuelSnapshot snapshot = FuelSnapshot.Disconnected;
        // Each lap burns 2.5 except 42.5 to 60, a refuel that is skipped, which leaves four
        // samples averaging 2.5.
        float[] fuelAtLine = [50f, 47.5f, 45f, 42.5f, 60f, 57.5f];
        for (int lap = 0; lap < fuelAtLine.Length; lap++)
        {
            var frame = Frame([0.01f], [lap + 1], [1]) with { LapCompleted = lap, FuelLevel = fuelAtLine[lap], FuelLevelPercent = 0.5f, SessionLapsRemaining = 10, LapDistancePercent = 0 };
            snapshot = calculator.Calculate(frame, session, 1);
        }

        Assert.True(snapshot.HasConsumptionData);
        Assert.Equal(4, snapshot.SampleCount);
        Assert.Equal(2.5, snapshot.AverageConsumptionLiters, 3);
        // 57.5 in the tank at 2.5 per lap lasts 23 laps, and the ten laps left need 25, so no
        // refuel is asked for; 0.5 is shown as 50 percent.
        Assert.Equal(23, snapshot.FuelLapsRemaining, 3);
        Assert.Equal(0, snapshot.RefuelLiters, 3);
        Assert.Equal(50, snapshot.FuelLevelPercent, 3);
    }

    [Fact]
    public void DeltaComparesTheRunningLapWithTheBestLapAtTheSameDistance()
    {
        // The best lap takes 9 s per tenth, 90 s in all.
        var best = Enumerable.Range(0, 11).Select(i => new LapTracePoint(i / 10.0, i * 9.0)).ToArray();
        var calculator = new DeltaCalculator();
        DeltaSnapshot At(float distance, float time) => calculator.Calculate(DriverWidgetSnapshot.Empty with
        {
            Frame = Frame([distance], [2], [1]) with { LapDistancePercent = distance, CurrentLapTime = time },
            BestTrace = best
        });

        var slower = At(0.5f, 45.8f);
        var gaining = At(0.6f, 54.3f);

        Assert.True(slower.IsValid);
        Assert.Equal(0.8, slower.DeltaSeconds, 3);
        Assert.Equal(90, slower.PersonalBestLapSeconds, 3);
        // At 0.5 the best lap had 45 s, so 45.8 is 0.8 behind; at 0.6 it had 54, so 54.3 is 0.3
        // behind, less than before and so improving. A lap time of 0 gives no valid delta.
        Assert.Equal(0.3, gaining.DeltaSeconds, 3);
        Assert.True(gaining.IsImproving);
        Assert.False(At(0.7f, 0).IsValid);
    }

    [Fact]
    public async Task TwitchChatMessageFromTheStandInReachesMessageReceived()
    {
        using var server = new StandInServerProcess();
        // Each run starts its own server and points the static chat address at that server's
        // Twitch chat socket.
        StreamChatClient.TwitchChatAddress = new Uri($"ws://{server.BaseAddress.Authority}/chat/twitch");
        using var client = new StreamChatClient();
        var received = new TaskCompletionSource<StreamChatMessage>();
        client.MessageReceived += message => received.TrySetResult(message);
        client.Start(new VisionWidgetSettings { Kind = VisionWidgetKind.StreamChat, ChatPlatform = StreamChatPlatform.Twitch, TwitchChannel = "#Calnevo" });

        using var http = new HttpClient { BaseAddress = server.BaseAddress };
        // The client joins asynchronously, so the message is posted again every 100 ms, up to 50
        // times, until the server reports a delivery.
        for (int attempt = 0; attempt < 50 && !received.Task.IsCompleted; attempt++)
        {
            // The channel was set with a '#' and capitals, and the post addresses it in lower case
            // without the '#'.
            var reply = await http.PostAsJsonAsync("chat/twitch/calnevo", new { author = "Viewer", text = "Go go go!" });
            if ((await reply.Content.ReadFromJsonAsync<Delivery>())!.Delivered > 0) break;
            await Task.Delay(100);
        }

        var message = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(("Twitch", "Viewer", "Go go go!"), (message.Platform, message.Author, message.Text));
    }

    [Fact]
    public void TwitchLinesOtherThanChatMessagesAreIgnoredAndBadgesAreRead()
    {
        Assert.Null(StreamChatClient.ParseTwitchLine(":tmi.twitch.tv 001 justinfan :Welcome"));
        var message = StreamChatClient.ParseTwitchLine("@badges=moderator/1;color=;display-name= :mod!mod@mod.tmi.twitch.tv PRIVMSG #c :hello :)");
        // The blank display name falls back to the nick before '!', the text keeps the ':' inside
        // it, and the moderator badge reads as MOD.
        Assert.Equal(("mod", "hello :)", "MOD"), (message!.Author, message.Text, message.Badge));
    }

    [Fact]
    public void IRatingGainIsPositiveForBeatingAStrongerFieldAndOnlyInRaces()
    {
        VisionIRatingCompetitor[] field = [new(0, 1, 1500), new(1, 2, 3000), new(2, 3, 2500)];

        // The 1500-rated entry listed first gains and the 3000-rated one loses; outside a race
        // nothing is estimated.
        var gains = VisionIRatingEstimator.Calculate(field, true);

        Assert.True(gains[0] > 0 && gains[1] < 0);
        Assert.Empty(VisionIRatingEstimator.Calculate(field, false));
    }

    /// <summary>
    /// The server's reply to a chat post, with the number of deliveries it made.
    /// </summary>
    private sealed record Delivery(int Delivered);
}
