using System.IO;
using System.Text.Json;
using BridaLor.Vision.Telemetry;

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
/// keeps it once nearly every bin is filled; learned maps are saved per track and loaded again.
/// Cars are then placed on the outline by their lap distance.
/// </summary>
public sealed class TrackMapCalculator
{
    private const int Bins = 400;
    private const double EarthRadiusMeters = 6371000;
    private readonly string _folder;
    private readonly double?[] _east = new double?[Bins], _north = new double?[Bins];
    private string _trackKey = string.Empty;
    private IReadOnlyList<TrackMapPoint> _path = [];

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
            Array.Clear(_east);
            Array.Clear(_north);
            _path = Load();
        }

        if (_path.Count == 0)
        {
            Learn(frame);
        }

        double progress = _path.Count > 0 ? 1 : _east.Count(value => value.HasValue) / (double)Bins;
        if (_path.Count == 0 && progress >= 0.97)
        {
            _path = BuildPath();
            Save();
        }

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
            session.TrackConfigName, false, _path.Count > 0, progress, _path, [], [], markers);
    }

    private void Learn(VisionTelemetryFrame frame)
    {
        if (frame.PlayerOnPitRoad || !frame.PlayerIsOnTrack || frame.LapDistancePercent is < 0 or >= 1 || (frame.Latitude == 0 && frame.Longitude == 0))
        {
            return;
        }

        int bin = (int)(frame.LapDistancePercent * Bins);
        double latitude = frame.Latitude * Math.PI / 180;
        _east[bin] = frame.Longitude * Math.PI / 180 * Math.Cos(latitude) * EarthRadiusMeters;
        _north[bin] = latitude * EarthRadiusMeters;
    }

    /// <summary>
    /// Fills the few empty bins from their neighbours, then scales the outline into the 1000×650
    /// canvas with a margin, north up, keeping its proportions.
    /// </summary>
    private IReadOnlyList<TrackMapPoint> BuildPath()
    {
        var known = Enumerable.Range(0, Bins).Where(index => _east[index].HasValue).ToArray();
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

        double minEast = east.Min(), maxNorth = north.Max();
        double width = Math.Max(1, east.Max() - minEast), height = Math.Max(1, maxNorth - north.Min());
        double scale = Math.Min(900 / width, 550 / height);
        double left = (1000 - width * scale) / 2, top = (650 - height * scale) / 2;
        return Enumerable.Range(0, Bins)
            .Select(index => new TrackMapPoint((left + (east[index] - minEast) * scale) / 1000, (top + (maxNorth - north[index]) * scale) / 650))
            .ToArray();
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

    private IReadOnlyList<TrackMapPoint> Load()
    {
        try
        {
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<TrackMapPoint[]>(File.ReadAllText(FilePath)) ?? [] : [];
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(_folder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(_path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Services.DebugLogger.Log($"[TrackMap] {ex.Message}");
        }
    }
}
