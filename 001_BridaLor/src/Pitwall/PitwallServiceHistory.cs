using System.Globalization;

namespace BridaLor.Pitwall;

/// <summary>One observed pit visit, as the stop history window shows it; "—" where not observed.</summary>
public sealed record PitwallServiceStop
{
    public int Number { get; init; }
    public string Lap { get; init; } = "—";
    public string EntryText { get; init; } = "—";
    public string ExitText { get; init; } = "—";
    public string LaneText { get; init; } = "—";
    public string StationaryText { get; init; } = "—";
    public string FuelText { get; init; } = "—";
    public string FuelTimeText { get; init; } = "—";
    public string DriverChange { get; init; } = "—";
    public string Tires { get; init; } = "—";
    public string Note { get; init; } = "";
}

/// <summary>
/// Pit visits and fuel use per car number and session, from the overview's frames or, where a
/// teammate shares them, the team data (fuel, speed). Observation breaks after 2.5 s without data.
/// </summary>
public sealed class PitwallServiceHistory
{
    private sealed class Car
    {
        public double Time = double.NaN;
        public int? Lap;
        public float? Percent, Fuel, LapStartFuel;
        public bool? InPit;
        public bool LapClean;
        public readonly Queue<double> Consumption = new();
        public readonly List<PitwallServiceStop> Stops = [];
        // The open visit.
        public double Entry, FuelFrom, FuelTo;
        public double? StillFrom, Still, FuelStart, FuelEnd;
        public string EntryDriver = "";
        // Set when observation broke or began outside a visit seen from its entry.
        public bool Gap;
    }

    private readonly Dictionary<string, Car> _cars = [];
    private string _session = "";

    public void Observe(string session, string number, string driver, double time, int? lap, float? percent, bool? pit, TeamCarData? team, bool shared)
    {
        if (session != _session) { _cars.Clear(); _session = session; }
        if (!_cars.TryGetValue(number, out var car)) _cars[number] = car = new Car();
        float? fuel = shared && team?.FuelLitres is { } f && float.IsFinite(f) && f >= 0 ? f : null;
        bool continuous = double.IsFinite(car.Time) && time - car.Time is >= 0 and <= 2.5;
        if (!continuous) { car.LapClean = false; car.LapStartFuel = null; car.Gap = true; }
        if (continuous && lap is { } l && car.Lap is { } previousLap && l == previousLap + 1)
        {
            // A lap counts for the consumption only when observed whole, off pit road and without fuel added.
            if (car.LapClean && car.LapStartFuel is { } start && fuel is { } end && start - end > 0)
            {
                car.Consumption.Enqueue(start - end);
                while (car.Consumption.Count > 5) car.Consumption.Dequeue();
            }
            car.LapStartFuel = fuel; car.LapClean = pit == false;
        }
        if (pit == true || fuel > car.Fuel + 0.05f) car.LapClean = false;
        if (continuous && car.InPit == false && pit == true)
        {
            car.Entry = time; car.EntryDriver = driver; car.StillFrom = car.Still = car.FuelStart = car.FuelEnd = null;
            car.FuelFrom = car.FuelTo = fuel ?? double.NaN; car.Gap = false;
        }
        if (car.InPit == true && pit == true && continuous)
        {
            bool still = team?.SpeedKph is { } speed && float.IsFinite(speed) ? speed < 1
                : car.Percent is { } p && percent is { } q && Math.Abs(q - p) < 0.00002;
            if (still) car.StillFrom ??= car.Time;
            else if (car.StillFrom is { } from) { car.Still = (car.Still ?? 0) + car.Time - from; car.StillFrom = null; }
            if (fuel > car.Fuel + 0.01f) { car.FuelStart ??= car.Time; car.FuelEnd = time; car.FuelTo = fuel.Value; }
        }
        if (car.InPit == true && pit == false && continuous && !car.Gap)
        {
            if (car.StillFrom is { } from) car.Still = (car.Still ?? 0) + time - from;
            car.Stops.Add(new PitwallServiceStop
            {
                Number = car.Stops.Count + 1, Lap = lap?.ToString(CultureInfo.InvariantCulture) ?? "—",
                EntryText = PitwallModel.Clock(car.Entry), ExitText = PitwallModel.Clock(time), LaneText = Seconds(time - car.Entry),
                StationaryText = car.Still is { } s ? Seconds(s) : "—",
                FuelText = double.IsFinite(car.FuelFrom) && car.FuelTo - car.FuelFrom > 0.05 ? "+" + (car.FuelTo - car.FuelFrom).ToString("0.0", CultureInfo.CurrentCulture) + " L" : "—",
                FuelTimeText = car.FuelStart is { } a && car.FuelEnd is { } b ? Seconds(b - a) : "—",
                DriverChange = car.EntryDriver == driver ? "Nein" : "Ja",
                Note = shared ? "Teamdaten" : "Zeitnahme"
            });
        }
        car.Time = time; car.Lap = lap ?? car.Lap; car.Percent = percent; car.InPit = pit ?? car.InPit; car.Fuel = fuel;
    }

    /// <summary>Average fuel per lap over the last up to 5 whole observed laps; null before two lap boundaries with fuel data.</summary>
    public double? Consumption(string number)
        => _cars.TryGetValue(number, out var car) && car.Consumption.Count > 0 ? car.Consumption.Average() : null;

    public IReadOnlyList<PitwallServiceStop> Stops(string number)
        => _cars.TryGetValue(number, out var car) ? [.. car.Stops] : [];

    /// <summary>Where the car stands now, so the reader can tell what the history has not seen yet.</summary>
    public string BoundaryText(string number, int? lap, float? percent, bool? pit)
    {
        var parts = new List<string> { "Jetzt: Runde " + (lap?.ToString(CultureInfo.InvariantCulture) ?? "—") };
        if (percent is { } p && float.IsFinite(p) && p is >= 0 and <= 1) parts.Add((p * 100).ToString("0", CultureInfo.InvariantCulture) + " %");
        parts.Add(pit switch { true => "in der Boxengasse", false => "auf der Strecke", _ => "Position unbekannt" });
        parts.Add((_cars.TryGetValue(number, out var car) ? car.Stops.Count : 0) + " Besuche erfasst");
        return string.Join(" · ", parts);
    }

    private static string Seconds(double seconds) => seconds.ToString("0.0", CultureInfo.CurrentCulture) + " s";
}
