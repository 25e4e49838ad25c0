using System.Globalization;
using BridaLor.Vision.Telemetry;

namespace BridaLor.Pitwall;

public static class PitwallWeatherPresenter
{
    /// <summary>The weather widget's lines, label to text in a fixed order; "—" for every value the sim did not send.</summary>
    public static IReadOnlyDictionary<string, string> Present(PitwallWeatherData? data)
    {
        static string Number(float? value, string format, string unit, float scale = 1)
            => value is { } v && float.IsFinite(v) ? (v * scale).ToString(format, CultureInfo.CurrentCulture) + unit : "—";
        static string Text(string? value) => string.IsNullOrWhiteSpace(value) ? "—" : value;
        return new Dictionary<string, string>
        {
            ["Luft"] = Number(data?.AirTemperature, "0.0", " °C"),
            ["Strecke"] = Number(data?.TrackTemperature, "0.0", " °C"),
            ["Luftfeuchte"] = Number(data?.RelativeHumidity, "0", " %", 100),
            ["REGEN · AKTUELL"] = Number(data?.Precipitation, "0", " %", 100),
            // The sim gives the wind in m/s and its direction in radians.
            ["Wind"] = Number(data?.WindVelocity, "0.0", " km/h", 3.6f),
            ["Windrichtung"] = data?.WindDirection is { } direction && float.IsFinite(direction)
                ? ((direction * 180 / Math.PI % 360 + 360) % 360).ToString("0", CultureInfo.CurrentCulture) + "°" : "—",
            ["Himmel"] = Text(data?.Skies),
            ["Streckenzustand"] = Text(data?.TrackWetness),
            ["Nass erklärt"] = data?.DeclaredWet is { } wet ? wet ? "Ja" : "Nein" : "—"
        };
    }
}

public static class PitwallTrackState
{
    /// <summary>The caption of a focus field by its key; an unknown key is shown as it is.</summary>
    public static string FocusName(string key) => key switch
    {
        "Driver" => "FAHRER",
        "Fuel" => "TANK",
        "Speed" => "TEMPO",
        "Incidents" => "INCIDENTS",
        "TC" => "TC",
        "ABS" => "ABS",
        "BB" => "BREMSBALANCE",
        "Position" => "KLASSENPOSITION",
        "Status" => "STATUS",
        "Laps" => "RUNDEN",
        "Visits" => "BOXENBESUCHE",
        "PitTime" => "BOXENZEIT",
        "Tires" => "REIFENALTER",
        _ => key
    };
}

/// <summary>
/// Example data for the overview's demo: a session of ten cars in two classes on a 5 km track,
/// driving at constant pace; every car makes a stop of 30 s on pit road every sixth lap.
/// </summary>
public static class PitwallExample
{
    private const double TrackLength = 5000;

    private static readonly VisionSessionSnapshot Session = VisionSessionSnapshot.Empty with
    {
        Drivers = Enumerable.Range(0, 10).Select(i => new VisionDriverInfo(i, "Fahrer " + (i + 1), (i + 1).ToString(CultureInfo.InvariantCulture),
            i < 6 ? 1 : 2, i < 6 ? "GT3" : "GT4", i < 6 ? 0xE0A030 : 0x30A0E0, 1500 + i * 150, "A 3.50", "", i + 1, i < 6 ? i + 1 : i - 5,
            false, false, LapTime(i), 0, 0, "Fahrer " + (i + 1), "", i < 6 ? "GT3" : "GT4", "Beispielteam " + (i % 5 + 1))).ToDictionary(d => d.CarIdx),
        IsRaceSession = true, SessionType = "Race", TrackName = "Beispielstrecke", SessionIdentity = "example",
        TrackLengthMeters = TrackLength, SectorStarts = [0, 0.33, 0.66]
    };

    private static double LapTime(int car) => (car < 6 ? 100 : 110) + car % 6 * 0.6;

    public static (VisionSessionSnapshot Session, VisionTelemetryFrame Frame) Capture(double seconds)
    {
        const int cars = 10;
        var progress = new double[cars];
        var pit = new bool[cars];
        for (int i = 0; i < cars; i++)
        {
            // Each stop costs 30 s: the car stands still on pit road just before the line at the
            // end of every sixth lap, then drives on.
            double lapTime = LapTime(i), cycle = 6 * lapTime + 30, clock = seconds + (cars - i) * 1.7;
            double inCycle = clock % cycle;
            pit[i] = inCycle >= 6 * lapTime * 0.99;
            progress[i] = Math.Floor(clock / cycle) * 6 + Math.Min(inCycle, 6 * lapTime * 0.998) / lapTime;
        }
        var order = Enumerable.Range(0, cars).OrderByDescending(i => progress[i]).ToArray();
        int[] overall = new int[cars], classPosition = new int[cars];
        for (int p = 0; p < cars; p++) overall[order[p]] = p + 1;
        foreach (var group in order.GroupBy(i => i < 6))
            foreach (var (car, index) in group.Select((car, index) => (car, index))) classPosition[car] = index + 1;
        var now = DateTime.UtcNow;
        var frame = VisionTelemetryFrame.Disconnected with
        {
            IsConnected = true, PlayerCarIdx = -1, CameraCarIdx = order[0], SessionTime = seconds,
            CarLapDistancePercent = [.. progress.Select(p => (float)(((p % 1) + 1) % 1))],
            CarLap = [.. progress.Select(p => Math.Max(0, (int)Math.Floor(p) + 1))],
            OverallPosition = overall, ClassPosition = classPosition, OnPitRoad = pit,
            CarTrackSurface = [.. pit.Select(p => p ? 1 : 3)],
            LastLapTime = [.. Enumerable.Range(0, cars).Select(i => progress[i] >= 1 ? (float)LapTime(i) : -1f)],
            BestLapTime = [.. Enumerable.Range(0, cars).Select(i => progress[i] >= 1 ? (float)(LapTime(i) - 0.4) : -1f)],
            SessionFlags = 0x0004, SessionTimeRemaining = Math.Max(0, 3600 - seconds), TrackWetness = "Trocken",
            TimestampUtc = now
        };
        frame.PitwallWeather = new PitwallWeatherData(21, 31, 0.55f, 0, 3, 1.2f, "Teilweise bewölkt", "Trocken", false);
        return (Session, frame);
    }
}
