/*
 * Loads track outlines from JSON files and turns them into a normalized map on which cars are
 * placed by lap fraction. RaceTrackMapService.Load splits a "track|config" name, picks a file by
 * exact name or by token similarity, projects latitude/longitude pairs to metres, rotates them and
 * scales track and pit points into one square centered at 0.5. RaceTrackMap.At interpolates along
 * the outline using the cumulative arc table, shifted by the finish-line fraction, and TurnMarkers
 * samples At to find the sharpest bends. A parse failure inside Load yields null.
 */
using System.IO;

namespace DalraTor;

public sealed class RaceTrackMap
{
    /// <summary>
    /// File name without extension of the JSON the map came from.
    /// </summary>
    public string SourceKey { get; init; } = "";
    public IReadOnlyList<MapPoint> Points { get; init; } = [];
    public IReadOnlyList<MapPoint> PitPoints { get; init; } = [];
    /// <summary>
    /// Cumulative distance fraction per point, from 0 at the first point to 1 at the last; At uses
    /// it only when its count matches Points.
    /// </summary>
    public IReadOnlyList<double> ArcPercent { get; init; } = [];
    public double FinishPercent { get; init; }

    /// <summary>
    /// Returns the map position for a lap fraction measured from the finish line; with fewer than
    /// two points it returns the center.
    /// </summary>
    public MapPoint At(double lapDistance)
    {
        if (Points.Count < 2) return new MapPoint(.5, .5);
        // Wraps into [0, 1): lapDistance 0.9 with FinishPercent 0.25 gives 1.15 → 0.15, and -0.3
        // becomes 0.7.
        double p = (lapDistance + FinishPercent) % 1; if (p < 0) p++;
        if (ArcPercent.Count != Points.Count)
        {
            // Without a matching arc table points are treated as evenly spaced: 11 points at p
            // 0.35 give exact 3.5, index 3, weight 0.5.
            double exact = p * (Points.Count - 1); int index = Math.Clamp((int)exact, 0, Points.Count - 2); double weightLegacy = exact - index;
            return new MapPoint(Points[index].X + (Points[index + 1].X - Points[index].X) * weightLegacy, Points[index].Y + (Points[index + 1].Y - Points[index].Y) * weightLegacy);
        }
        // Linear scan for the first arc entry not below p, stopping at the last index; the 1e-6
        // span floor guards repeated points.
        int next = 1; while (next < ArcPercent.Count - 1 && ArcPercent[next] < p) next++;
        int previous = Math.Max(0, next - 1); double span = Math.Max(1e-6, ArcPercent[next] - ArcPercent[previous]); double weight = Math.Clamp((p - ArcPercent[previous]) / span, 0, 1);
        return new MapPoint(Points[previous].X + (Points[next].X - Points[previous].X) * weight, Points[previous].Y + (Points[next].Y - Points[previous].Y) * weight);
    }

    /// <summary>
    /// Samples 360 positions, measures the heading change over 0.012 lap either side, then greedily
    /// keeps the sharpest samples spaced more than 0.035 lap apart. It can return fewer than count
    /// markers.
    /// </summary>
    public IReadOnlyList<(int Number, MapPoint Point)> TurnMarkers(int count)
    {
        if (Points.Count < 10 || count <= 0) return Array.Empty<(int, MapPoint)>();
        var candidates = new List<(double Percent, double Turn)>();
        for (int i = 0; i < 360; i++)
        {
            double p = i / 360.0;
            MapPoint a = At(p - .012), b = At(p), c = At(p + .012);
            double first = Math.Atan2(b.Y - a.Y, b.X - a.X), second = Math.Atan2(c.Y - b.Y, c.X - b.X);
            // Atan2 of sine and cosine wraps the heading difference into (-π, π], so crossing the
            // ±π seam is not read as a near-full turn.
            double turn = Math.Abs(Math.Atan2(Math.Sin(second - first), Math.Cos(second - first)));
            candidates.Add((p, turn));
        }

        var selected = new List<double>();
        foreach (var candidate in candidates.OrderByDescending(item => item.Turn))
        {
            // Circular distance: 0.99 and 0.01 give min(0.98, 0.02) = 0.02, too close to both be
            // kept.
            if (selected.All(existing => Math.Min(Math.Abs(existing - candidate.Percent), 1 - Math.Abs(existing - candidate.Percent)) > .035))
                selected.Add(candidate.Percent);
            if (selected.Count == count) break;
        }
        // Numbered from 1 in lap order starting at the finish line, because At adds FinishPercent
        // to each sampled p.
        return selected.OrderBy(value => value).Select((p, i) => (i + 1, At(p))).ToArray();
    }
}

public sealed class RaceTrackMapService
{
    private readonly string _folder;
    /// <summary>
    /// Default folder is Resources/TrackMaps under the application base directory.
    /// </summary>
    public RaceTrackMapService(string? folder = null) => _folder = folder ?? Path.Combine(AppContext.BaseDirectory, "Resources", "TrackMaps");

    public RaceTrackMap? Load(string trackName)
    {
        // Only the first '|' splits the name; both halves are normalized the same way as file
        // names.
        string[] parts = trackName.Split('|', 2); string track = NormalizeKey(parts[0]); string config = parts.Length > 1 ? NormalizeKey(parts[1]) : "";
        string? path = ResolvePath(track, config); if (path == null) return null;
        // Any exception while reading or parsing the file makes Load return null.
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path)); var root = document.RootElement;
            double lat = root.TryGetProperty("latitude", out var v1) ? v1.GetDouble() : 0;
            double lon = root.TryGetProperty("longitude", out var v2) ? v2.GetDouble() : 0;
            // A missing north defaults to 270, which gives zero rotation in ReadProjected; missing
            // latitude or longitude default to 0.
            double north = root.TryGetProperty("north", out var v3) ? v3.GetDouble() : 270;
            var points = ReadProjected(root, "ontrack", lat, lon, north); var pit = ReadProjected(root, "onpitroad", lat, lon, north);
            if (points.Count < 2) return null;
            var all = points.Concat(pit).ToList();
            // Track and pit points share one bounding box so both use the same scale and offset.
            double minX = all.Min(p => p.X), maxX = all.Max(p => p.X), minY = all.Min(p => p.Y), maxY = all.Max(p => p.Y);
            double width = Math.Max(1e-6, maxX - minX), height = Math.Max(1e-6, maxY - minY);
            // The larger extent maps to 0.78: a 2000 m by 1000 m box gives x from 0.11 to 0.89 and
            // y from 0.305 to 0.695.
            double scale = .78 / Math.Max(width, height), cx = (minX + maxX) / 2, cy = (minY + maxY) / 2;
            MapPoint Normalize(MapPoint p) => new(.5 + (p.X - cx) * scale, .5 + (p.Y - cy) * scale);
            var normalized = points.Select(Normalize).ToList();
            // Closes the loop by appending the first point when the ends are more than 0.002
            // normalized units apart.
            if (Distance(normalized[0], normalized[^1]) > .002) normalized.Add(normalized[0]);
            // finish_line is divided by the on-track length in projected metres: 1500 over 6000
            // gives 0.25; a length of one or less gives 0.
            double finish = root.TryGetProperty("finish_line", out var v4) ? v4.GetDouble() : 0; double total = 0; for (int i = 1; i < points.Count; i++) total += Distance(points[i - 1], points[i]); double finishPercent = total > 1 ? Math.Clamp(finish / total, 0.0, 1.0) : 0;
            return new RaceTrackMap { SourceKey = Path.GetFileNameWithoutExtension(path), Points = normalized, PitPoints = pit.Select(Normalize).ToArray(), ArcPercent = CreateArc(normalized), FinishPercent = finishPercent };
        }
        catch { return null; }
    }

    /// <summary>
    /// Tries the exact "track_config" name, then the bare track name, then files starting with
    /// "track_", scored by default-layout preference or by token overlap with the request.
    /// </summary>
    private string? ResolvePath(string trackKey, string configurationKey)
    {
        if (!Directory.Exists(_folder) || string.IsNullOrWhiteSpace(trackKey)) return null;
        var files = Directory.EnumerateFiles(_folder, "*.json").ToArray();
        string combined = string.IsNullOrWhiteSpace(configurationKey) ? trackKey : trackKey + "_" + configurationKey;
        var exact = files.FirstOrDefault(file => Path.GetFileNameWithoutExtension(file).Equals(combined, StringComparison.OrdinalIgnoreCase)) ??
                    files.FirstOrDefault(file => Path.GetFileNameWithoutExtension(file).Equals(trackKey, StringComparison.OrdinalIgnoreCase));
        if (exact != null) return exact;
        var compatible = files.Where(file => Path.GetFileNameWithoutExtension(file).StartsWith(trackKey + "_", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (compatible.Length == 0) return null;
        // Without a configuration the highest default score wins, ties going to the shorter path.
        if (string.IsNullOrWhiteSpace(configurationKey)) return compatible.OrderByDescending(file => DefaultConfigurationScore(Path.GetFileNameWithoutExtension(file))).ThenBy(file => file.Length).First();
        string normalizedRequest = NormalizeConfiguration(configurationKey);
        var requested = normalizedRequest.Split('_', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var candidate = compatible.Select(file =>
        {
            // Strips the "track_" prefix so only the configuration part of the file name is
            // compared.
            string normalized = NormalizeConfiguration(Path.GetFileNameWithoutExtension(file)[Math.Min(trackKey.Length + 1, Path.GetFileNameWithoutExtension(file).Length)..]);
            var tokens = normalized.Split('_', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);
            int matching = requested.Count(tokens.Contains);
            int union = requested.Union(tokens).Count();
            // Equal after dropping underscores scores 1; otherwise Jaccard overlap, e.g. request
            // "gp" against "gp_chicane" gives 1/2 = 0.5.
            double jaccard = normalized.Replace("_", "").Equals(normalizedRequest.Replace("_", ""), StringComparison.OrdinalIgnoreCase) ? 1 : union == 0 ? 0 : (double)matching / union;
            return new { File = file, Score = jaccard };
        }).OrderByDescending(item => item.Score).ThenBy(item => item.File.Length).First();
        // Below 0.34 no file is returned.
        return candidate.Score >= .34 ? candidate.File : null;
    }

    /// <summary>
    /// The first matching rule wins, so "x_road_full" scores 5, not 2.
    /// </summary>
    private static int DefaultConfigurationScore(string key)
    {
        if (key.EndsWith("_full", StringComparison.OrdinalIgnoreCase)) return 5;
        if (key.Contains("grand_prix", StringComparison.OrdinalIgnoreCase) || key.Contains("grandprix", StringComparison.OrdinalIgnoreCase)) return 4;
        if (key.EndsWith("_combined", StringComparison.OrdinalIgnoreCase)) return 3;
        if (key.Contains("road", StringComparison.OrdinalIgnoreCase)) return 2;
        if (key.Contains("bike", StringComparison.OrdinalIgnoreCase) || key.Contains("moto", StringComparison.OrdinalIgnoreCase)) return -1;
        return 0;
    }

    /// <summary>
    /// Lowercases and joins runs of anything outside a–z, 0–9 and underscore into one underscore,
    /// e.g. "Road America" → "road_america".
    /// </summary>
    private static string NormalizeKey(string value) => System.Text.RegularExpressions.Regex.Replace(value.Trim().ToLowerInvariant().Replace(' ', '_'), "[^a-z0-9_]+", "_").Trim('_');
    private static string NormalizeConfiguration(string value)
    {
        // Collapses spellings and drops filler tokens: "Grand Prix Pits" → "grand_prix_pits" →
        // "gp_pits" → "gp".
        string key = NormalizeKey(value).Replace("grand_prix", "gp", StringComparison.OrdinalIgnoreCase).Replace("grandprix", "gp", StringComparison.OrdinalIgnoreCase).Replace("chicanes", "chicane", StringComparison.OrdinalIgnoreCase);
        string[] ignored = ["pits", "pit", "course", "circuit", "configuration", "config"];
        return string.Join('_', key.Split('_', StringSplitOptions.RemoveEmptyEntries).Where(token => !ignored.Contains(token, StringComparer.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Reads [latitude, longitude] pairs as metres at 111320 per degree, longitude scaled by the
    /// cosine of the center latitude, then rotates by north − 270 degrees. Elements that are not
    /// arrays of at least two values are skipped, and y grows southward.
    /// </summary>
    private static List<MapPoint> ReadProjected(System.Text.Json.JsonElement root, string property, double centerLatitude, double centerLongitude, double north)
    { var result = new List<MapPoint>(); if (!root.TryGetProperty(property, out var points) || points.ValueKind != System.Text.Json.JsonValueKind.Array) return result;
      double lonScale = Math.Cos(centerLatitude * Math.PI / 180), rotation = (north - 270) * Math.PI / 180, cos = Math.Cos(rotation), sin = Math.Sin(rotation);
      foreach (var coordinate in points.EnumerateArray()) { if (coordinate.ValueKind != System.Text.Json.JsonValueKind.Array || coordinate.GetArrayLength() < 2) continue; double y = (centerLatitude - coordinate[0].GetDouble()) * 111320; double x = (coordinate[1].GetDouble() - centerLongitude) * 111320 * lonScale; result.Add(new MapPoint(x * cos - y * sin, x * sin + y * cos)); }
      return result; }
    /// <summary>
    /// Cumulative distances divided by the total, so the first entry is 0 and the last 1; the 1e-6
    /// floor avoids dividing by zero.
    /// </summary>
    private static double[] CreateArc(IReadOnlyList<MapPoint> points) { var result = new double[points.Count]; for (int i = 1; i < points.Count; i++) result[i] = result[i - 1] + Distance(points[i - 1], points[i]); double total = Math.Max(1e-6, result[^1]); for (int i = 0; i < result.Length; i++) result[i] /= total; return result; }
    private static double Distance(MapPoint a, MapPoint b) => Math.Sqrt(Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2));
}
