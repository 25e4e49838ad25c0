/*
 * Turns a snapshot into display rows ordered by overall position, with each car's gap measured
 * against the car holding class position 1 in the same class. The gap is given in whole laps when
 * the car is about a lap or more down, otherwise as the F2Time difference when that is usable,
 * otherwise as the lap fraction times a reference lap time.
 */
namespace DalraTor;

public static class RaceTimingService
{
    public static IReadOnlyList<TimingRow> BuildRows(RaceControlSnapshot snapshot)
    {
        var rows = new List<TimingRow>();
        // Position zero or below sorts last as int.MaxValue; OrderBy is stable, so tied cars keep
        // their input order.
        foreach (var car in snapshot.Cars.OrderBy(c => c.Position <= 0 ? int.MaxValue : c.Position))
        {
            // Searched again for each car; if no car in the class has ClassPosition 1, non-leaders
            // keep an empty gap.
            var leader = snapshot.Cars.FirstOrDefault(c => c.CarClass == car.CarClass && c.ClassPosition == 1);
            string gap = car.ClassPosition == 1 ? "FÜHREND" : "";
            if (leader != null && car.ClassPosition > 1)
            {
                // Do not derive the entire LapDistance fraction. Slow traffic can have a higher logical
                // lap number with a low percentage modulo one and should not appear to be several laps ahead.
                double lapDelta = (leader.Lap + leader.LapDistance) - (car.Lap + car.LapDistance);
                // Example: leader at 5 + 0.1 = 5.1 and car at 5 + 0.9 = 5.9 gives -0.8, corrected
                // to 0.2 of a lap behind.
                if (lapDelta < -0.5) lapDelta += 1;
                lapDelta = Math.Max(0, lapDelta);
                // Reference lap time is the leader's best if over one second, else the car's best,
                // else 120 seconds.
                double reference = leader.BestLapTime > 1 ? leader.BestLapTime : car.BestLapTime > 1 ? car.BestLapTime : 120;
                double f2Delta = car.F2Time - leader.F2Time;
                // Example: 1.97 floors (1.99) to "+1 R", while 1.985 floors (2.005) to "+2 R".
                if (lapDelta >= 0.98) gap = $"+{Math.Max(1, (int)Math.Floor(lapDelta + 0.02))} R";
                else if (car.F2Time >= 0 && leader.F2Time >= 0 && f2Delta >= 0 && f2Delta < reference * 0.98) gap = $"+{f2Delta:0.000}";
                else gap = $"+{Math.Max(0, lapDelta * reference):0.000}";
            }
            rows.Add(new TimingRow
            {
                Position = car.ClassPosition > 0 ? car.ClassPosition.ToString("00") : car.Position.ToString("00"),
                Number = car.Number,
                Driver = car.Driver,
                Class = car.CarClass,
                Gap = gap,
                Last = FormatLapTime(car.LastLapTime),
                Pit = car.OnPitRoad ? "BOX" : ""
            });
        }
        return rows;
    }
    /// <summary>
    /// Zero or negative gives a dash; 83.456 seconds formats as "1:23.456".
    /// </summary>
    internal static string FormatLapTime(double seconds)
    { if (seconds <= 0) return "—"; var t = TimeSpan.FromSeconds(seconds); return $"{(int)t.TotalMinutes}:{t.Seconds:00}.{t.Milliseconds:000}"; }
}
