using BridaLor.Services;
using System.IO;
using System.Text.Json;

namespace BridaLor.Pitwall;

/// <summary>
/// The Pitwall overview's layout and options, kept as JSON (by default at
/// %LocalAppData%\BridaLor\pitwall-layout.json). A missing or damaged file gives the defaults.
/// </summary>
public sealed record PitwallLayoutSettings
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BridaLor", "pitwall-layout.json");

    public Dictionary<string, PitwallWidgetPlacement> Widgets { get; set; } = [];
    /// <summary>The arrangement of the other orientation (portrait or landscape), swapped in when the width crosses 900 px.</summary>
    public Dictionary<string, PitwallWidgetPlacement> AlternateWidgets { get; set; } = [];
    /// <summary>Class colours chosen by the user, "#RRGGBB" by class id.</summary>
    public Dictionary<int, string> ClassColors { get; set; } = [];
    public Dictionary<string, PitwallPitPlan> PitPlans { get; set; } = [];
    public HashSet<string> HiddenWidgets { get; set; } = [];
    public HashSet<string> HiddenFocusFields { get; set; } = [];
    public string[] ColumnOrder { get; set; } = [];
    public bool Portrait { get; set; }
    public bool HighlightTeam { get; set; } = true;
    public bool Map { get; set; } = true;
    public bool Timing { get; set; } = true;
    public bool Focus { get; set; } = true;
    public bool Events { get; set; } = true;
    public bool Weather { get; set; } = true;
    public bool Status { get; set; } = true;
    public bool MapRight { get; set; }
    public bool SnapWidgets { get; set; } = true;
    public bool AutoLearnTrack { get; set; } = true;
    public bool ShowTurnNumbers { get; set; } = true;
    public bool TeamMarkerCrown { get; set; }
    public int PaceLaps { get; set; } = 5;
    public int InputWindowSeconds { get; set; } = 10;
    public double InputDelaySeconds { get; set; }
    /// <summary>The map's share of the width beside the timing table, in percent.</summary>
    public double MapShare { get; set; } = 40;
    public double TeamMarkerScale { get; set; } = 1;
    /// <summary>"Off", "All" or "Team": which rows flash when their car crosses the line.</summary>
    public string LineFlash { get; set; } = "Off";
    public string MapLabel { get; set; } = "Number";
    public string TeamMarkerShape { get; set; } = "Circle";

    public static PitwallLayoutSettings Read(string path)
    {
        try
        {
            if (!File.Exists(path)) return new();
            var layout = JsonSerializer.Deserialize<PitwallLayoutSettings>(File.ReadAllText(path), JsonOptions) ?? new();
            // Sections written as null read as their defaults.
            var defaults = new PitwallLayoutSettings();
            return layout with
            {
                Widgets = layout.Widgets ?? defaults.Widgets, AlternateWidgets = layout.AlternateWidgets ?? defaults.AlternateWidgets,
                ClassColors = layout.ClassColors ?? defaults.ClassColors, PitPlans = layout.PitPlans ?? defaults.PitPlans,
                HiddenWidgets = layout.HiddenWidgets ?? defaults.HiddenWidgets, HiddenFocusFields = layout.HiddenFocusFields ?? defaults.HiddenFocusFields,
                ColumnOrder = layout.ColumnOrder ?? defaults.ColumnOrder, LineFlash = layout.LineFlash ?? defaults.LineFlash,
                MapLabel = layout.MapLabel ?? defaults.MapLabel, TeamMarkerShape = layout.TeamMarkerShape ?? defaults.TeamMarkerShape
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            DebugLogger.Log("Pitwall-Layout nicht lesbar, Standard wird verwendet: " + ex.Message);
            return new();
        }
    }

    /// <summary>Writes the layout through a temporary file, so a failed write leaves the old file whole.</summary>
    public void Write(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        string temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(this, JsonOptions));
        File.Move(temporary, path, overwrite: true);
    }
}

/// <summary>A widget's place on the workspace canvas, in pixels.</summary>
public sealed record PitwallWidgetPlacement(double X, double Y, double Width, double Height)
{
    /// <summary>The widgets in the order the workspace builds them; the three status cards come first.</summary>
    public static readonly string[] Keys = ["Time", "Flags", "Count", "Map", "Timing", "Focus", "Events", "Weather", "Inputs", "Relative", "Camera", "Video", "Reko"];

    /// <summary>
    /// Keeps the widget on the canvas and usable: no negative or unreal position, at least
    /// 120 × 40 px for a status card and 240 × 160 px for any other widget, at most 6000 px.
    /// </summary>
    public PitwallWidgetPlacement Normalize(string key)
    {
        bool status = key is "Time" or "Flags" or "Count";
        static double Clamp(double value, double min) => double.IsFinite(value) ? Math.Clamp(value, min, 6000) : min;
        return new(Clamp(X, 0), Clamp(Y, 0), Clamp(Width, status ? 120 : 240), Clamp(Height, status ? 40 : 160));
    }
}

public static class PitwallLayoutTools
{
    private const double Reach = 10, Gap = 12, Grid = 8;

    /// <summary>
    /// Snaps a dragged widget to the other widgets: a moved widget's edges to their edges (or one
    /// card gap beside them), a resized widget's right and bottom edges the same way, when within
    /// 10 px; an edge with no neighbour in reach goes to the 8-px grid.
    /// </summary>
    public static PitwallWidgetPlacement Snap(PitwallWidgetPlacement placement, IEnumerable<PitwallWidgetPlacement> others, bool resize)
    {
        var list = others.ToArray();
        double[] xs = [0, .. list.SelectMany(o => new[] { o.X, o.X + o.Width, o.X - Gap, o.X + o.Width + Gap })];
        double[] ys = [0, .. list.SelectMany(o => new[] { o.Y, o.Y + o.Height, o.Y - Gap, o.Y + o.Height + Gap })];
        if (resize)
            return placement with
            {
                Width = (Nearest(placement.X + placement.Width, xs) ?? OnGrid(placement.X + placement.Width)) - placement.X,
                Height = (Nearest(placement.Y + placement.Height, ys) ?? OnGrid(placement.Y + placement.Height)) - placement.Y
            };
        // Of the two edges, the one that snaps with the shorter move wins; an edge that finds
        // nothing within reach does not count.
        return placement with
        {
            X = Closer(placement.X, Nearest(placement.X, xs), Nearest(placement.X + placement.Width, xs) - placement.Width),
            Y = Closer(placement.Y, Nearest(placement.Y, ys), Nearest(placement.Y + placement.Height, ys) - placement.Height)
        };
    }

    private static double Closer(double current, double? first, double? second) =>
        first is not { } a ? second ?? OnGrid(current)
        : second is not { } b || Math.Abs(a - current) <= Math.Abs(b - current) ? a : b;

    private static double OnGrid(double value) => Math.Round(value / Grid) * Grid;

    private static double? Nearest(double value, double[] candidates)
    {
        double? best = null;
        double distance = Reach;
        foreach (double candidate in candidates)
            if (Math.Abs(candidate - value) <= distance) { best = candidate; distance = Math.Abs(candidate - value); }
        return best;
    }
}
