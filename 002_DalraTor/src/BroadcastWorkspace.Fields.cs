/*
 * Holds the shared state of the broadcast workspace's partial class: persistence paths, race and
 * room services, the dispatcher timers, the scene designer's drag and program-output state, the
 * race-control widget layout, the incident review controls and the room command bookkeeping. Every
 * partial part reads and writes these fields directly. The only synchronization primitive among
 * them is the room snapshot gate. Each DispatcherTimer raises its ticks on the dispatcher of the
 * thread that created it, so timer work and UI edits share one thread.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Calnevo.Localization;

namespace DalraTor;

/// <summary>The workspace's state: the fields its parts share.</summary>
public partial class BroadcastWorkspace
{
    // Workspace, persistence and services.
    private readonly string _savePath = "";
    /// <summary>
    /// Both paths start empty and are readonly, so only a constructor can give them real values.
    /// </summary>
    private readonly string _roomResumePath = "";
    private RoomResumeInfo? _roomResumeInfo;
    private WorkspaceState _state = new();
    /// <summary>
    /// Marked null! only to satisfy the compiler; being readonly, the context and the automation
    /// service can be assigned only in a constructor, and nothing may use them before that.
    /// </summary>
    private readonly RaceControlWorkspaceContext _raceContext = null!;
    private readonly RaceAutomationService _automation = null!;
    private readonly IRacingRaceControlService _iracing = new();
    private readonly RoomService _room = new();
    private readonly RaceOperationsDemo _operationsDemo = new();
    private readonly RaceTrackMapService _trackMaps = new();
    private readonly OperationalStatusLogPolicy _iracingStatusLogPolicy = new();
    /// <summary>
    /// The tracker receives a 35-second span when it is constructed, and that span cannot change
    /// later because the field is readonly.
    /// </summary>
    private readonly StewardAvailabilityTracker _stewardAvailability = new(TimeSpan.FromSeconds(35));
    /// <summary>Race commands, replay and automation are refused until the hub hands in its access check.</summary>
    private Func<bool> _operationsAccess = () => false;
    private bool _shutdownInProgress;
    private Task? _shutdownTask;

    // Timers: race snapshots up to four times a second, the program screen at the output rate.
    private readonly DispatcherTimer _raceUiTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// 1000/30 gives about 33.3 ms per tick, so the program screen is refreshed at most 30 times a
    /// second; ticks arrive late when the dispatcher is busy.
    /// </summary>
    private readonly DispatcherTimer _broadcastScreenTimer = new() { Interval = TimeSpan.FromMilliseconds(1000d / 30d) };
    private readonly DispatcherTimer _stewardAvailabilityTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DispatcherTimer _autosaveTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    private readonly DispatcherTimer _operationsAccessTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Unlike the other timers it is nullable and has no initializer, so it stays null until some
    /// part creates it.
    /// </summary>
    private DispatcherTimer? _widgetSaveTimer;

    // Scene designer and program output.
    private BroadcastElement? _selectedElement;
    private FrameworkElement? _selectedVisual;
    private bool _updatingEditor;
    private bool _updatingBroadcastTheme;
    private Point _dragStart;
    private bool _dragging;
    private bool _resizing;
    private double _startX, _startY, _startW, _startH;
    private BroadcastScene? _liveBroadcastScene;
    private BroadcastBrowserSourceServer? _browserSourceServer;
    private byte[]? _latestBroadcastFrame;
    private BitmapSource? _latestBroadcastScreen;
    /// <summary>
    /// Starts true, so the output counts as changed before the first frame exists.
    /// </summary>
    private bool _broadcastOutputDirty = true;
    private bool _broadcastEncoding;
    private Grid? _broadcastOutputVisual;
    private Image? _broadcastOutputImage;
    private readonly BroadcastScreenCapture _broadcastScreenCapture = new();
    private List<BroadcastScreenSource> _broadcastScreenSources = [];
    private BroadcastScreenSource? _selectedBroadcastScreen;
    /// <summary>
    /// _outputClock runs from construction, while _captureRateClock below is created stopped and
    /// reads zero until something starts it.
    /// </summary>
    private readonly Stopwatch _outputClock = Stopwatch.StartNew();
    private double _nextOutputMilliseconds;
    private readonly Stopwatch _captureRateClock = new();
    private int _captureRateFrames;
    private bool _windowCaptureInstalled;
    private Action? _disposeWindowCapture;
    /// <summary>
    /// The expander and its body are created once per workspace and reused, never rebuilt.
    /// </summary>
    private readonly LocalExpander _towerEditor = new() { Header = "LISTE / TURM", IsExpanded = false, Margin = new Thickness(0, 8, 0, 0) };
    private readonly StackPanel _towerEditorBody = new();

    // Race data, timing and track map.
    private RaceControlSnapshot? _pendingRaceSnapshot;
    private RaceControlSnapshot? _lastRaceSnapshot;
    private RaceTrackMap? _activeTrackMap;
    private readonly ObservableCollection<TimingRow> _raceTimingRows = [];
    private ICollectionView? _incidentView;
    /// <summary>
    /// Keyed by string, so each key holds at most one pending incident.
    /// </summary>
    private readonly Dictionary<string, IncidentItem> _pendingDetectedIncidents = [];
    private Canvas? _trackMapLayer;
    private double _mapZoom = 1, _mapPanX, _mapPanY, _mapPanStartX, _mapPanStartY, _mapBaseWidth, _mapBaseHeight;
    private Point _mapPanPointerStart;
    private bool _mapPanning;

    // Race-control widgets and their layout.
    private readonly Dictionary<string, FrameworkElement> _advancedWidgets = [];
    private readonly Dictionary<string, ToggleButton> _advancedWidgetToggles = [];
    private readonly List<Thumb> _raceResizeHandles = [];
    private bool _applyingRaceLayout;
    private double _raceWorkspaceScale = 1;
    private int _raceWidgetZ;
    private FrameworkElement? _movingRaceWidget;
    private string _movingRaceWidgetTag = "";
    private Point _movingRacePointerStart;
    private double _movingRaceOriginX, _movingRaceOriginY;
    private Point _resizePointerStart;
    private double _resizeStartWidth, _resizeStartHeight, _resizeDesiredWidth, _resizeDesiredHeight;
    private readonly List<RaceWorkspaceWindow> _raceWorkspaceWindows = [];
    private bool _additionalWorkspacesRestored;
    private Window? _operationsWindow;
    private bool _overviewExample;
    private bool _applyingRemoteSelection;

    // Incident review panels built by the workflow setup.
    private readonly LocalTextBlock _decisionConsensusText = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    private readonly LocalListBox _decisionHistoryList = new() { MaxHeight = 160 };
    private readonly LocalListBox _investigationNotesList = new() { MaxHeight = 140 };
    private readonly LocalListBox _replayEvidenceList = new() { MaxHeight = 120 };
    private readonly LocalTextBlock _investigationParticipantsText = new() { TextWrapping = TextWrapping.Wrap };

    // Room, commands and their bookkeeping.
    private readonly Dictionary<string, RoomParticipant> _roomParticipants = [];
    /// <summary>
    /// Each pending command completes with a (bool, string) pair, and a string key allows only one
    /// outstanding entry per key.
    /// </summary>
    private readonly Dictionary<string, TaskCompletionSource<(bool, string)>> _pendingRemoteCommands = [];
    /// <summary>
    /// Holds a queue of timestamps for each key.
    /// </summary>
    private readonly Dictionary<string, Queue<DateTime>> _remoteCommandWindows = [];
    private readonly HashSet<string> _commandAudits = [];
    private readonly HashSet<string> _penaltyDispatches = [];
    private readonly HashSet<string> _privateMessageDispatches = [];
    /// <summary>
    /// SortedDictionary keeps each key's parts in ascending integer order, so parts arriving as 2,
    /// 0, 1 are enumerated as 0, 1, 2.
    /// </summary>
    private readonly Dictionary<string, SortedDictionary<int, List<IncidentItem>>> _incomingSnapshots = [];
    private readonly Dictionary<string, (DateTime Timestamp, SortedDictionary<int, List<DriverNote>> Items)> _incomingDriverNoteSnapshots = [];
    private bool _remoteCommandsEnabled;
    private readonly LocalToggleButton _remoteCommandsToggle = new();
    private readonly LocalButton _resumeRoomButton = new();
    private readonly LocalComboBox _roomMemberBox = new() { MinWidth = 180 };
    /// <summary>
    /// SelectedIndex 1 preselects "Rennkommission".
    /// </summary>
    private readonly LocalComboBox _roomMemberRoleBox = new() { ItemsSource = new[] { "Reko-Leiter", "Rennkommission", "Broadcaster", "Beobachter" }, SelectedIndex = 1 };
    private bool _roomEntered;
    private bool _roomEntryBusy;
    private bool _roomEntryCreating;
    private string _lastPublishedCameraCatalog = "";
    private DateTime _lastRemoteRaceSnapshotUtc;
    private DateTime _lastRoomSnapshotPublishedUtc;
    private bool _remoteRaceSnapshotStale;
    private int _roomSnapshotPublishInFlight;
    /// <summary>
    /// An initial and maximum count of 1 lets only one caller hold the gate at a time.
    /// </summary>
    private readonly SemaphoreSlim _roomStateSnapshotGate = new(1, 1);
}
