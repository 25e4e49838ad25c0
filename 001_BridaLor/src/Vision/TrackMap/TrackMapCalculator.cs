using System.IO;
using System.Text.Json;
using BridaLor.Vision.Telemetry;
using DalraTor;

namespace BridaLor.Vision.TrackMap;

/// <summary>A point of the map, 0..1 across and down the overlay's canvas.</summary>
public sealed record TrackMapPoint(double X, double Y);

public sealed record TrackMapTurnMarker(int Number, TrackMapPoint Point);

public sealed record TrackMapMarker(int CarIdx, TrackMapPoint Point, bool IsPlayer, string CarNumber, int Position, bool IsOnPitRoad);

public sealed record TrackMapSnapshot(
    bool IsConnected, DateTime TimestampUtc, string TrackName, string TrackConfiguration, bool IsBundledTrack, bool IsLearnedTrack,
    double LearningProgress, IReadOnlyList<TrackMapPoint> Path, IReadOnlyList<TrackMapPoint> PitPath, IReadOnlyList<TrackMapTurnMarker> Turns,
    IReadOnlyList<TrackMapMarker> Markers)
{
    public static TrackMapSnapshot Disconnected { get; } = new(false, DateTime.MinValue, string.Empty, string.Empty, false, false, 0, [], [], [], []);
}

/// <summary>
/// Learns a track's outline from the player's GPS position over the lap distance, in bins, and
/// keeps it once nearly every bin is filled; the pit lane is learned the same way from the samples
/// on pit road, and the outline's sharpest bends are numbered as its turns. Learned maps are saved
/// per track and loaded again. Cars are then placed on the outline by their lap distance.
/// </summary>
public sealed class TrackMapCalculator
{
    private const int Bins = 400;
    private const double EarthRadiusMeters = 6371000;
    private readonly string _folder;
    private double?[] _east = new double?[Bins], _north = new double?[Bins], _pitEast = new double?[Bins], _pitNorth = new double?[Bins];
    // Every sample is projected around one reference point, the track's first sample (radians).
    private double? _referenceLatitude, _referenceLongitude;
    private bool _wasOnPitRoad;
    private string _trackKey = string.Empty;
    private IReadOnlyList<TrackMapPoint> _path = [], _pitPath = [];
    private IReadOnlyList<TrackMapTurnMarker> _turns = [];

    public TrackMapCalculator(string? folder = null)
    {
        _folder = folder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calnevo", "TrackMaps");
    }

    public TrackMapSnapshot Calculate(VisionTelemetryFrame frame, VisionSessionSnapshot session)
    {
        if (!frame.IsConnected)
        {
            return TrackMapSnapshot.Disconnected;
        }

        if (_trackKey != session.TrackCacheKey)
        {
            _trackKey = session.TrackCacheKey;
            Load();
            Build(session.TurnCount);
        }

        Learn(frame);
        double progress = _path.Count > 0 ? 1 : _east.Count(value => value.HasValue) / (double)Bins;
        // The outline is built once it is learned, and again with the pit lane each time the
        // player leaves pit road.
        if ((_path.Count == 0 && progress >= 0.97) || (_path.Count > 0 && _wasOnPitRoad && !frame.PlayerOnPitRoad))
        {
            Build(session.TurnCount);
            Save();
        }

        _wasOnPitRoad = frame.PlayerOnPitRoad;

        var markers = new List<TrackMapMarker>();
        if (_path.Count > 0 && frame.CarLapDistancePercent is { } distances)
        {
            foreach (var driver in session.Drivers.Values.Where(driver => !driver.IsPaceCar && !driver.IsSpectator && driver.CarIdx < distances.Length))
            {
                float distance = distances[driver.CarIdx];
                if (!float.IsFinite(distance) || distance < 0) continue;
                int position = frame.OverallPosition is { } positions && driver.CarIdx < positions.Length && positions[driver.CarIdx] > 0 ? positions[driver.CarIdx] : driver.SessionPosition;
                bool onPitRoad = frame.OnPitRoad is { } pit && driver.CarIdx < pit.Length && pit[driver.CarIdx];
                markers.Add(new TrackMapMarker(driver.CarIdx, PointAt(distance % 1), driver.CarIdx == frame.PlayerCarIdx, driver.CarNumber, position, onPitRoad));
            }
        }

        return new TrackMapSnapshot(true, frame.TimestampUtc, session.TrackDisplayName.Length > 0 ? session.TrackDisplayName : session.TrackName,
            session.TrackConfigName, false, _path.Count > 0, progress, _path, _pitPath, _turns, markers);
    }

    private void Learn(VisionTelemetryFrame frame)
    {
        if ((!frame.PlayerOnPitRoad && _path.Count > 0) || !frame.PlayerIsOnTrack || frame.LapDistancePercent is < 0 or >= 1 || (frame.Latitude == 0 && frame.Longitude == 0))
        {
            return;
        }

        int bin = (int)(frame.LapDistancePercent * Bins);
        double latitude = frame.Latitude * Math.PI / 180, longitude = frame.Longitude * Math.PI / 180;
        _referenceLatitude ??= latitude;
        _referenceLongitude ??= longitude;
        var (east, north) = frame.PlayerOnPitRoad ? (_pitEast, _pitNorth) : (_east, _north);
        east[bin] = (longitude - _referenceLongitude.Value) * Math.Cos(_referenceLatitude.Value) * EarthRadiusMeters;
        north[bin] = (latitude - _referenceLatitude.Value) * EarthRadiusMeters;
    }

    /// <summary>
    /// Fills the few empty bins from their neighbours, then scales the outline and the pit lane
    /// into the 1000×650 canvas with a margin, north up, keeping its proportions. The pit lane runs
    /// from the bin after its widest gap; the turns are the outline's sharpest bends, numbered in
    /// driving order as the module numbers them on its maps.
    /// </summary>
    private void Build(int turnCount)
    {
        var known = Enumerable.Range(0, Bins).Where(index => _east[index].HasValue).ToArray();
        var pit = Enumerable.Range(0, Bins).Where(index => _pitEast[index].HasValue).ToArray();
        if (known.Length < Bins * 0.97)
        {
            (_path, _pitPath, _turns) = ([], [], []);
            return;
        }

        var east = new double[Bins];
        var north = new double[Bins];
        for (int index = 0; index < Bins; index++)
        {
            int before = known.LastOrDefault(k => k <= index, known[^1]);
            int after = known.FirstOrDefault(k => k >= index, known[0]);
            double span = (after - before + Bins) % Bins;
            double share = span == 0 ? 0 : ((index - before + Bins) % Bins) / span;
            east[index] = _east[before]!.Value + (_east[after]!.Value - _east[before]!.Value) * share;
            north[index] = _north[before]!.Value + (_north[after]!.Value - _north[before]!.Value) * share;
        }

        var allEast = east.Concat(pit.Select(index => _pitEast[index]!.Value)).ToArray();
        var allNorth = north.Concat(pit.Select(index => _pitNorth[index]!.Value)).ToArray();
        double minEast = allEast.Min(), maxNorth = allNorth.Max();
        double width = Math.Max(1, allEast.Max() - minEast), height = Math.Max(1, maxNorth - allNorth.Min());
        double scale = Math.Min(900 / width, 550 / height);
        double left = (1000 - width * scale) / 2, top = (650 - height * scale) / 2;
        TrackMapPoint Point(double x, double y) => new((left + (x - minEast) * scale) / 1000, (top + (maxNorth - y) * scale) / 650);
        _path = Enumerable.Range(0, Bins).Select(index => Point(east[index], north[index])).ToArray();
        int start = pit.Length == 0 ? 0 : Enumerable.Range(0, pit.Length).MaxBy(k => (pit[k] - pit[(k + pit.Length - 1) % pit.Length] + Bins) % Bins);
        _pitPath = pit.Skip(start).Concat(pit.Take(start)).Select(index => Point(_pitEast[index]!.Value, _pitNorth[index]!.Value)).ToArray();
        // The bends are measured in canvas units, so the canvas's aspect does not bend the headings.
        var loop = _path.Append(_path[0]).Select(point => new MapPoint(point.X * 1000, point.Y * 650)).ToArray();
        _turns = new RaceTrackMap { Points = loop }.TurnMarkers(turnCount)
            .Select(turn => new TrackMapTurnMarker(turn.Number, new TrackMapPoint(turn.Point.X / 1000, turn.Point.Y / 650))).ToArray();
    }

    private TrackMapPoint PointAt(double distance)
    {
        double position = distance * _path.Count;
        int index = (int)position % _path.Count;
        var from = _path[index];
        var to = _path[(index + 1) % _path.Count];
        double share = position - Math.Floor(position);
        return new TrackMapPoint(from.X + (to.X - from.X) * share, from.Y + (to.Y - from.Y) * share);
    }

    private string FilePath => Path.Combine(_folder, string.Concat(_trackKey.Select(c => char.IsLetterOrDigit(c) ? c : '_')) + ".json");

    /// <summary>The learned bins of the track and its pit lane, around their reference point.</summary>
    private sealed record LearnedTrack(double ReferenceLatitude, double ReferenceLongitude, double?[] East, double?[] North, double?[] PitEast, double?[] PitNorth);

    private void Load()
    {
        (_east, _north, _pitEast, _pitNorth) = (new double?[Bins], new double?[Bins], new double?[Bins], new double?[Bins]);
        (_referenceLatitude, _referenceLongitude, _wasOnPitRoad) = (null, null, false);
        try
        {
            if (File.Exists(FilePath) && JsonSerializer.Deserialize<LearnedTrack>(File.ReadAllText(FilePath)) is { } saved &&
                new[] { saved.East, saved.North, saved.PitEast, saved.PitNorth }.All(bins => bins?.Length == Bins))
            {
                (_referenceLatitude, _referenceLongitude) = (saved.ReferenceLatitude, saved.ReferenceLongitude);
                (_east, _north, _pitEast, _pitNorth) = (saved.East, saved.North, saved.PitEast, saved.PitNorth);
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(_folder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(new LearnedTrack(_referenceLatitude ?? 0, _referenceLongitude ?? 0, _east, _north, _pitEast, _pitNorth)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Services.DebugLogger.Log($"[TrackMap] {ex.Message}");
        }
    }
}
