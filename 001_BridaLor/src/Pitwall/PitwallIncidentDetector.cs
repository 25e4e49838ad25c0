namespace BridaLor.Pitwall;

public sealed class PitwallIncidentDetector
{
    private sealed class Car
    {
        public int Surface = -1;
        public double Percent = double.NaN, Time = double.NaN;
        public double? SlowSince;
        public bool Stopped;
    }

    private readonly Dictionary<int, Car> _cars = [];

    /// <summary>Forgets every car, e.g. after a gap in the data or a new session.</summary>
    public void Reset() => _cars.Clear();

    /// <summary>
    /// Watches one car on consecutive frames and reports, with the session time it happened: the
    /// car leaving the track (surface 0 after being on track), and the car standing or crawling
    /// (under 5 m/s) on track outside the pit road for 3 s. Each is reported once until the car
    /// is back on track at speed.
    /// </summary>
    public void Observe(int carIdx, double time, int lap, double percent, int surface, bool? pit, double trackLength, Action<string, double> report)
    {
        if (!_cars.TryGetValue(carIdx, out var car)) _cars[carIdx] = car = new Car();
        bool valid = double.IsFinite(percent) && percent is >= 0 and <= 1 && lap >= 0;
        if (valid && surface == 0 && car.Surface == 3) report("Neben der Strecke", time);
        double dt = time - car.Time;
        if (valid && surface == 3 && pit == false && trackLength > 0 && double.IsFinite(car.Percent) && dt is > 0 and <= 2.5)
        {
            double moved = percent - car.Percent;
            if (moved < -0.5) moved += 1;
            bool slow = Math.Abs(moved) * trackLength / dt < 5;
            if (!slow) { car.SlowSince = null; car.Stopped = false; }
            else if ((car.SlowSince ??= time) <= time - 3 && !car.Stopped) { car.Stopped = true; report("Langsam oder stehend auf der Strecke", car.SlowSince.Value); }
        }
        else if (!valid || pit != false) { car.SlowSince = null; car.Stopped = false; }
        car.Surface = valid ? surface : -1;
        car.Percent = valid ? percent : double.NaN;
        car.Time = time;
    }

    /// <summary>The session info's track length, e.g. "5.79 km" or "3.60 mi", in metres; 0 if unknown.</summary>
    public static double ParseTrackLength(string? text)
    {
        var parts = (text ?? string.Empty).Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || !double.TryParse(parts[0], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double length) || !(length > 0))
            return 0;
        return (parts.Length > 1 ? parts[1].ToLowerInvariant() : "km") switch
        {
            "km" => length * 1000,
            "mi" => length * 1609.344,
            "m" => length,
            _ => 0
        };
    }
}
