/*
 * Drives PitwallModel's timing table and PitwallPitstop's stop and rejoin arithmetic with
 * hand-built session and frame records. Driver, Session and Frame fill every field with fixed
 * values, so a test states only cars, lap fractions, laps and pit flags. Each frame's TimestampUtc
 * is Start plus its session time, and the model compares it with the time passed to Update to
 * decide whether data is fresh.
 */
using BridaLor.Pitwall;
using BridaLor.Vision.Telemetry;
using Xunit;

namespace BridaLor.Tests.Pitwall;

public class PitwallModelTests
{
    private static readonly DateTime Start = new(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);

    private static VisionDriverInfo Driver(int car, string number, string name)
        => new(car, name, number, 1, "GT3", 0xFF0000, 2000, "A 3.00", "", car + 1, car + 1, false, false, 100, 0, 0, name, "", "Car", "");

    private static VisionSessionSnapshot Session(params VisionDriverInfo[] drivers) => VisionSessionSnapshot.Empty with
    {
        Drivers = drivers.ToDictionary(d => d.CarIdx), IsRaceSession = true, TrackName = "Spa", SessionType = "Race",
        SessionIdentity = "1:2:3", TrackLengthMeters = 7000
    };

    /// <summary>
    /// Positions and best laps are fixed for three cars; a car on pit road gets track surface 1,
    /// any other car 3.
    /// </summary>
    private static VisionTelemetryFrame Frame(double time, float[] percents, int[] laps, bool[] pit, float[]? best = null) => VisionTelemetryFrame.Disconnected with
    {
        IsConnected = true, PlayerCarIdx = -1, SessionTime = time, CarLapDistancePercent = percents, CarLap = laps, OnPitRoad = pit,
        ClassPosition = [2, 1, 3], OverallPosition = [2, 1, 3], BestLapTime = best ?? [101.5f, 100.2f, 103f],
        CarTrackSurface = [.. pit.Select(p => p ? 1 : 3)], SessionTimeRemaining = 3600, TimestampUtc = Start.AddSeconds(time)
    };

    [Fact]
    public void TimingRowsStandInClassOrderWithGapsOneCountedPitVisitAndTheBestLap()
    {
        var model = new PitwallModel();
        var session = Session(Driver(0, "7", "Anna"), Driver(1, "12", "Carl"), Driver(2, "21", "Eva"));
        float[] percents = [0.4f, 0.5f, 0.45f];
        int[] laps = [5, 5, 4];
        // Car 2 is on pit road for three frames, two of them with the same time, and back on track
        // at 101.5 s; this must count as one visit and raise one pit-entry event.
        foreach (var (time, inPit) in new[] { (100.0, false), (100.5, true), (101.0, true), (101.0, true), (101.5, false) })
        {
            // Car 0 carries the disqualify flag and car 2 the repair flag.
            var frame = Frame(time, percents, laps, [false, false, inPit]) with { CarSessionFlags = [0x00020000, 0, 0x00100000] };
            model.Update(session, frame, frame.TimestampUtc);
        }

        Assert.True(model.IsLive);
        // Rows follow ClassPosition [2, 1, 3]: car 1 first, then car 0, then car 2.
        Assert.Equal([1, 0, 2], model.Rows.Select(r => r.CarIdx));
        Assert.Equal([false, false, true], model.Rows.Select(r => r.Status.EndsWith("REPARATUR")));
        // The expected values match 100 s a lap: car 0 is 0.1 lap behind the leader, +10.000; car
        // 2 is 1.05 laps behind it, shown as +1 L, and 0.95 lap behind car 0, so its interval is
        // +95.000.
        Assert.Equal(["LEADER", "+10.000", "+1 L"], model.Rows.Select(r => r.Gap));
        Assert.Equal(["—", "+10.000", "+95.000"], model.Rows.Select(r => r.Interval));
        Assert.Equal(["0", "0", "1"], model.Rows.Select(r => r.PitVisits));
        Assert.Single(model.Events, e => e.Message == "Boxeneinfahrt");
        // The fastest lap, car 1's 100.2 s, is shown as 1:40.200, and only that row is marked
        // class best.
        Assert.Equal("1:40.200", model.Rows[0].Best);
        Assert.Equal([true, false, false], model.Rows.Select(r => r.IsClassBest));
    }

    [Fact]
    public void TheDemoFillsTheOverviewWithTwoClassesAndAStoppingCar()
    {
        var model = new PitwallModel();
        // Steps the demo through 110 s of session time in half-second frames, long enough for a
        // car to enter the pits.
        for (double t = 590; t <= 700; t += 0.5)
        {
            var (session, frame) = PitwallExample.Capture(t);
            model.Update(session, frame, frame.TimestampUtc);
        }

        Assert.True(model.IsLive);
        Assert.Equal(10, model.Rows.Count);
        // The demo's ten cars split into six GT3 and four GT4, and each class label carries its
        // count.
        Assert.Equal(["GT3 · 6", "GT4 · 4"], model.Classes.Select(c => c.Label));
        Assert.Contains(model.Events, e => e.Message == "Boxeneinfahrt");
    }

    [Fact]
    public void StaleFramesBlankTheOverview()
    {
        var model = new PitwallModel();
        var session = Session(Driver(0, "7", "Anna"), Driver(1, "12", "Carl"), Driver(2, "21", "Eva"));
        var frame = Frame(100, [0.4f, 0.5f, 0.45f], [5, 5, 4], [false, false, false]);
        model.Update(session, frame, frame.TimestampUtc);
        // The same frame seen two seconds after its timestamp counts as stale, so the model stops
        // being live, clears its rows and shows its stale-data status.
        model.Update(session, frame, frame.TimestampUtc.AddSeconds(2));

        Assert.False(model.IsLive);
        Assert.Empty(model.Rows);
        Assert.Equal("Daten veraltet / Sitzungswechsel", model.Status);
    }

    [Fact]
    public void APitStopIsTimedFromThePlanAndTheRejoinFoundInTheField()
    {
        var plan = new PitwallPitPlan { FuelLitres = 50, FuelRate = 2.5, TireSeconds = 20, OverheadSeconds = 5, LaneLossSeconds = 25, ChangeTires = true };
        // Refuelling 50 L at 2.5 L/s takes 20 s, 25 s with overhead; serial tyres add 20 s for 45,
        // and the 25 s lane loss makes 70. With parallel service the tyre change fits inside the
        // refuel, leaving 25 and a loss of 50.
        Assert.Equal(new PitwallStopTimes(25, 45, 70), PitwallPitstop.Calculate(plan));
        Assert.Equal(new PitwallStopTimes(25, 25, 50), PitwallPitstop.Calculate(plan with { ParallelService = true }));
        // Without a fuel rate there is no loss to report.
        Assert.Null(PitwallPitstop.Calculate(plan with { FuelRate = null }).LossSeconds);

        var session = Session(Driver(0, "7", "Anna"), Driver(1, "12", "Carl"), Driver(2, "21", "Eva"), Driver(3, "33", "Otto"));
        var frame = Frame(100, [0.5f, 0.79f, 0.9f, -1f], [5, 5, 5, -1], [false, false, false, false]) with { CarTrackSurface = [3, 3, 3, -1] };
        // Losing 70 s at 100 s a lap puts car 0 at 0.8 of the lap: car 2 at 0.9 is 10 s ahead and
        // car 1 at 0.79 is 1 s behind, close enough to count as traffic. Car 3 has no position and
        // marks the result Incomplete.
        var rejoin = PitwallPitstop.Predict(session, frame, 0, 70, 100, frame.TimestampUtc);

        Assert.NotNull(rejoin);
        Assert.Equal((2, 1), (rejoin.AheadCar, rejoin.BehindCar));
        Assert.Equal(10, rejoin.AheadSeconds!.Value, 3);
        Assert.Equal(1, rejoin.BehindSeconds!.Value, 3);
        Assert.True(rejoin.Traffic);
        Assert.True(rejoin.Incomplete);
        // Without a loss time there is no prediction.
        Assert.Null(PitwallPitstop.Predict(session, frame, 0, null, 100, frame.TimestampUtc));
    }
}
