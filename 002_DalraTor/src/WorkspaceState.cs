/*
 * Plain data classes that hold the saved broadcast workspace and the small value types passed
 * around with it. WorkspaceState is the root: it holds scenes with their graphic elements,
 * sequencer and steward rules, the race-control log, the acceptance run and the race-control
 * layout with its per-panel rectangles. When a workspace is loaded, the defaults set in the
 * initializers fill in any property the JSON leaves out, because System.Text.Json runs the
 * parameterless constructor and then sets only the properties it finds. The collections are
 * ObservableCollection, so adding or removing items raises change notifications to anything
 * observing them.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace DalraTor;

/// <summary>
/// Everything the broadcast workspace saves to workspace.json: scenes, incidents, notes,
/// automation, the race-control log, the live acceptance run and the race-control layout.
/// </summary>
public sealed class WorkspaceState
{
    public string ProjectName { get; set; } = "Calnevo Produktion";
    public ObservableCollection<BroadcastScene> Scenes { get; set; } = [];
    public ObservableCollection<IncidentItem> Incidents { get; set; } = [];
    public ObservableCollection<DriverNote> DriverNotes { get; set; } = [];
    public ObservableCollection<SequencerAction> SequencerActions { get; set; } = [];
    public ObservableCollection<AutoStewardRule> AutoStewardRules { get; set; } = [];
    public ObservableCollection<RaceControlLogEntry> RaceControlLog { get; set; } = [];
    public LiveAcceptanceSession? LiveAcceptance { get; set; }
    public RaceControlLayoutSettings RaceControlLayout { get; set; } = new();
    public bool BroadcastOutputIncludesScreen { get; set; }
    public string BroadcastScreenDeviceName { get; set; } = "";
    public double ReplayPreRollSeconds { get; set; } = 5;
    /// <summary>
    /// This id is stored apart from the IsLive flag on each scene, and nothing in this class keeps
    /// the two in step.
    /// </summary>
    public string LiveBroadcastSceneId { get; set; } = "";

    /// <summary>The scene being edited: the first scene marked live, else the first scene.</summary>
    [JsonIgnore]
    public BroadcastScene? ActiveScene
    {
        // A scene set explicitly wins, even if it has since been removed from Scenes. Otherwise,
        // with scenes A and B where only B has IsLive, the result is B; with no live scene it is
        // A; with an empty list it is null. Setting null brings the fallback back.
        get => _activeScene ?? Scenes.FirstOrDefault(scene => scene.IsLive) ?? Scenes.FirstOrDefault();
        set => _activeScene = value;
    }
    /// <summary>
    /// This private field is not written to JSON, so after a load the explicit choice is gone and
    /// the getter falls back to the first live scene.
    /// </summary>
    BroadcastScene? _activeScene;
}

/// <summary>
/// Each fixed panel gets a rectangle and a visibility flag. The rectangles start at zero until set,
/// and the panels start visible.
/// </summary>
public sealed class RaceControlLayoutSettings
{
    public double TrackX { get; set; }
    public double TrackY { get; set; }
    public double TrackWidth { get; set; }
    public double TrackHeight { get; set; }
    public bool TrackMapVisible { get; set; } = true;
    public double ReviewX { get; set; }
    public double ReviewY { get; set; }
    public double ReviewWidth { get; set; }
    public double ReviewHeight { get; set; }
    public bool ReviewVisible { get; set; } = true;
    public double DecisionX { get; set; }
    public double DecisionY { get; set; }
    public double DecisionWidth { get; set; }
    public double DecisionHeight { get; set; }
    public bool DecisionVisible { get; set; } = true;
    public double MessagesX { get; set; }
    public double MessagesY { get; set; }
    public double MessagesWidth { get; set; }
    public double MessagesHeight { get; set; }
    public bool MessagesVisible { get; set; } = true;
    public double TimingX { get; set; }
    public double TimingY { get; set; }
    public double TimingWidth { get; set; }
    public double TimingHeight { get; set; }
    public bool TimingVisible { get; set; } = true;
    public double SafetyCarX { get; set; }
    public double SafetyCarY { get; set; }
    public double SafetyCarWidth { get; set; }
    public double SafetyCarHeight { get; set; }
    public bool SafetyCarVisible { get; set; } = true;
    public double FlagsX { get; set; }
    public double FlagsY { get; set; }
    public double FlagsWidth { get; set; }
    public double FlagsHeight { get; set; }
    public bool FlagsVisible { get; set; } = true;
    /// <summary>
    /// This is false in a new layout and in any saved file that lacks the property.
    /// </summary>
    public bool FreeLayoutInitialized { get; set; }
    public Dictionary<string, WidgetLayoutState> AdvancedWidgets { get; set; } = [];
    /// <summary>
    /// System.Text.Json writes the int keys as JSON property-name strings and parses them back on
    /// load.
    /// </summary>
    public Dictionary<int, RaceWorkspaceLayoutState> AdditionalWorkspaces { get; set; } = [];
    public IncidentFilterSettings IncidentFilters { get; set; } = new();
}

public sealed class WidgetLayoutState
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public bool Visible { get; set; } = true;
}

public sealed class RaceWorkspaceLayoutState
{
    public bool OpenOnStartup { get; set; }
    public Dictionary<string, WidgetLayoutState> Widgets { get; set; } = [];
    public IncidentFilterSettings IncidentFilters { get; set; } = new();
}

public sealed class BroadcastScene
{
    /// <summary>
    /// Each construction makes a fresh 32-character hex id. On load, the stored Id replaces it
    /// because the setter runs after the constructor.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string ThemeId { get; set; } = "control-red";
    public bool IsLive { get; set; }
    public ObservableCollection<BroadcastElement> Elements { get; set; } = [];
    /// <summary>
    /// Anything that formats a scene through ToString, such as a list without an item template,
    /// shows its Name.
    /// </summary>
    public override string ToString() => Name;
}

public sealed class BroadcastElement
{
    public string Kind { get; set; } = "";
    public string Title { get; set; } = "";
    public string Subtitle { get; set; } = "";
    public string Accent { get; set; } = "";
    public bool Visible { get; set; } = true;
    public double X { get; set; }
    public double Y { get; set; }
    /// <summary>
    /// A new element is 200 by 60 at the origin. Tower and Appearance stay null until they are
    /// assigned.
    /// </summary>
    public double Width { get; set; } = 200;
    public double Height { get; set; } = 60;
    public TimingTowerSettings? Tower { get; set; }
    public BroadcastWidgetSettings? Appearance { get; set; }
}

/// <summary>A colour scheme for the broadcast graphics (ARGB hex strings).</summary>
public sealed record BroadcastTheme(string Id, string Name, string Accent, string AccentText, string Background, string Panel, string Text, string Muted, string Good, string Warn)
{
    /// <summary>
    /// This replaces the member dump that records generate for ToString, so a theme shows as just
    /// its Name.
    /// </summary>
    public override string ToString() => Name;
}

public sealed class SequencerAction
{
    /// <summary>
    /// Actions start enabled and not yet executed, whereas an AutoStewardRule starts disabled.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public string Trigger { get; set; } = "RUNDE";
    public double At { get; set; }
    public string Command { get; set; } = "";
    public string Description { get; set; } = "";
    public bool Executed { get; set; }
}

public sealed class AutoStewardRule
{
    public bool Enabled { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// The defaults are a threshold of 3 and a window of 10 seconds; both are whole numbers.
    /// </summary>
    public int Threshold { get; set; } = 3;
    public int WindowSeconds { get; set; } = 10;
    public string Action { get; set; } = "VORSCHLAG: PRÜFUNG";
}

public sealed class LiveAcceptanceCheck
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Automatic { get; set; }
    public bool Required { get; set; }
    /// <summary>
    /// Until a check is run, Status and Details keep these fixed German texts and EvidenceAt stays
    /// null.
    /// </summary>
    public string Status { get; set; } = "OFFEN";
    public string Details { get; set; } = "Noch nicht geprüft";
    public DateTime? EvidenceAt { get; set; }
    public string Note { get; set; } = "";
}

public sealed class BroadcastScreenSource
{
    /// <summary>
    /// These properties are init-only, so they can be set only in an object initializer and are
    /// fixed afterwards.
    /// </summary>
    public string Id { get; init; } = "";
    public string DeviceName { get; init; } = "";
    public string Label { get; init; } = "";
    public bool IsTransparent { get; init; }
    public override string ToString() => Label;
}

public sealed class TimingRow
{
    public string Position { get; init; } = "";
    public string Number { get; init; } = "";
    public string Driver { get; init; } = "";
    public string Class { get; init; } = "";
    public string Gap { get; init; } = "";
    public string Last { get; init; } = "";
    public string Pit { get; init; } = "";
}

/// <summary>
/// As record structs, two MapPoints with the same X and Y compare equal, and copies are made by
/// value.
/// </summary>
public readonly record struct MapPoint(double X, double Y);

public readonly record struct ReplayTarget(int SessionNumber, int SessionTimeMilliseconds);
