/*
 * Builds the Pitwall page: the constructor creates every control and collection the partial parts
 * share before InitializeComponent, then attaches handlers, sets up widgets and layout, creates
 * the 100 ms Tick timer and the per-frame RenderFrame hook, and begins the access check. The
 * layout lives in the _layout record, which is replaced by with copies rather than changed field
 * by field, apart from its collections. Edit mode snapshots _layout on entry; saving writes it and
 * leaves edit mode, discarding restores the snapshot and then saves. _applyingLayout marks changes
 * the code makes itself, so handlers do not save them back.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BridaLor.Pitwall;
using BridaLor.Services;
using BridaLor.Telemetry;
using BridaLor.Vision.Telemetry;
using Calnevo.Localization;

namespace BridaLor.Views;

/// <summary>
/// The page's start: the constructor, the timer and Rendering hook-ups, the access check that
/// unlocks the view, and the layout, events, pit readback, video and mobile parts the other
/// parts call.
/// </summary>
public partial class PitwallModuleView : ModuleLaptimesWindow.IOwner
{
    private DispatcherTimer _timer;
    private DispatcherTimer? _layoutAutoSaveTimer;
    private string _lastUiSignature = "";
    private string? _copiedSession, _copiedSetting;
    private Point _dragPointerOrigin, _dragScrollOrigin;
    private Size? _dragCanvasExtent;

    public PitwallModuleView(TelemetryManager telemetry, string layoutPath, bool embedded, Func<FrameworkElement>? operationsViewFactory)
    {
        // embedded sets _raceControl, which further down hides the section tabs and shows the
        // guide button.
        _telemetry = telemetry; _layoutPath = layoutPath; _raceControl = embedded; _operationsFactory = operationsViewFactory;
        _model = new PitwallModel(); _rows = new ObservableCollection<PitwallRowView>(); _relative = new PitwallRelative(); _serviceHistory = new PitwallServiceHistory();
        // Empty and disconnected placeholders, so the first Tick or paint has values before any
        // telemetry arrives.
        _strategySession = VisionSessionSnapshot.Empty; _strategyFrame = VisionTelemetryFrame.Disconnected; _sessionIdentity = ""; _classSignature = ""; _pitPlanKey = "";
        _teamCars = new Dictionary<string, TeamCarData>(); _focus = -1; _rateStart = DateTime.UtcNow; _layout = new PitwallLayoutSettings();
        _remotePitId = _remotePitTarget = _remoteSelection = _adjustmentId = _adjustmentTarget = _adjustmentControl = _adjustmentSelection = "";
        _launchGuide = start => Process.Start(start);
        // A mobile request taking over five seconds fails with TaskCanceledException.
        _mobileHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        WidgetNames = new() { ["Time"] = "Zeit", ["Flags"] = "Flaggen", ["Count"] = "Fahrzeuge", ["Map"] = "Trackmap", ["Timing"] = "Live-Timing", ["Focus"] = "Fahrzeugfokus", ["Events"] = "Ereignisse", ["Weather"] = "Wetter", ["Inputs"] = "Fahrer-Inputs", ["Relative"] = "Relative", ["Video"] = "Video", ["Camera"] = "Kamera" };
        _widgetCanvas = new Canvas(); _widgetHosts = new(); _widgetCards = new(); _weatherValues = new(); _focusFields = new(); _pitInputs = new(); _focusGroups = new(); _positionInputs = new(); _pitActual = new(); _adjustmentRows = new();
        _cameraSelector = new LocalComboBox { DisplayMemberPath = nameof(PitwallCameraChoice.Label), Height = 30, Margin = new Thickness(0, 6, 0, 6) };
        _cameraNow = new TextBlock { FontSize = 15 }; _cameraCommandStatus = new LocalTextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Silver };
        _adjustmentStatus = new LocalTextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Silver };
        _inputChart = new PitwallInputChart(); _inputDelay = new Slider { Minimum = 0, Maximum = 10, Width = 140, VerticalAlignment = VerticalAlignment.Center };
        _inputDelayText = new TextBlock { Margin = new Thickness(6, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        // ApplyLayout selects the saved window by value, so a saved number other than 5, 10, 20,
        // 30 or 60 leaves nothing selected.
        _inputWindow = new ComboBox { ItemsSource = new[] { 5, 10, 20, 30, 60 }, Width = 60 };
        _inputTitle = new TextBlock { FontSize = 11, Foreground = Brushes.Silver, VerticalAlignment = VerticalAlignment.Center }; _inputStatus = new LocalTextBlock { FontSize = 11 };
        _absLamp = new TextBlock { Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center }; _tcLamp = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        _pitReadbackUnavailable = new LocalTextBlock { Text = "Keine Boxeneinstellungen vom Fahrzeug verfügbar.", FontSize = 11, Foreground = Brushes.Silver, TextWrapping = TextWrapping.Wrap };
        _relativeHeader = new LocalTextBlock { FontSize = 11, Foreground = Brushes.Silver }; _relativeRows = new (Border, TextBlock, TextBlock, TextBlock)[7]; _relativeClasses = new TextBlock[7];
        _remoteFuel = new TextBox { Width = 95, MaxLength = 3 };
        // SelectedValuePath picks by Id, so "None" selects the first choice while its German label
        // is shown.
        _remoteTires = new LocalComboBox { ItemsSource = new[] { new PitwallChoice("None", "Kein Reifenwechsel"), new PitwallChoice("All", "Alle vier Reifen") }, DisplayMemberPath = "Label", SelectedValuePath = "Id", SelectedValue = "None", Margin = new Thickness(0, 6, 0, 0) };
        _remoteRepair = new LocalComboBox { ItemsSource = new[] { new PitwallChoice("Keep", "Fast Repair unverändert"), new PitwallChoice("On", "Fast Repair ein"), new PitwallChoice("Off", "Fast Repair aus") }, DisplayMemberPath = "Label", SelectedValuePath = "Id", SelectedValue = "Keep", Margin = new Thickness(0, 6, 0, 0) };
        _fuelCalculation = new LocalTextBlock { TextWrapping = TextWrapping.Wrap };
        _tireAge = new TextBlock(); _focusBest = new TextBlock(); _focusLaps = new TextBlock(); _paceLabel = new TextBlock(); _focusFuel = new TextBlock(); _focusSpeed = new TextBlock(); _focusIncidents = new TextBlock(); _focusTc = new TextBlock(); _focusAbs = new TextBlock(); _focusBb = new TextBlock();
        _videoHost = new Grid();
        InitializeComponent();
        ModuleLanguage.RegisterScope(this);
        TimingGrid.ItemsSource = _rows;
        // The lambda reads _layout on each call, so the map sees the record that replaced an
        // earlier one.
        TrackMap.CarClicked += MapCar_Clicked; TrackMap.Layout = () => _layout;
        TeamView.Telemetry = telemetry;
        SectionTabs.Visibility = _raceControl ? Visibility.Collapsed : Visibility.Visible;
        RekoGuideButton.Visibility = _raceControl ? Visibility.Visible : Visibility.Collapsed;
        // Replay jumps happen only with overview access and while _example is false; the text
        // ReplayPitwallEvent returns becomes the status.
        EventList.MouseDoubleClick += (_, _) => { if (EventList.SelectedItem is ListBoxItem { Tag: PitwallEvent entry } && HasOverviewAccess && !_example) ReplayStatusText.Text = _telemetry.ReplayPitwallEvent(entry); };
        EventClassFilter.SelectionChanged += (_, _) => RefreshEvents();
        EventNameSelector.SelectionChanged += (_, _) => RefreshEvents();
        // Ignored while ApplyLayout sets the selector; otherwise a copy of _layout with the new
        // LineFlash replaces it and a save is queued.
        LineFlashSelector.SelectionChanged += (_, _) => { if (!_applyingLayout && LineFlashSelector.SelectedValue is string flash) { _layout = _layout with { LineFlash = flash }; QueueLayoutSave(); } };
        InitializeFreeWidgets();
        InitializeLayout();
        // Set after the handler is attached, so a change of selection refreshes the event list.
        EventNameSelector.SelectedValue = "Number";
        // This overload starts the timer at once; Tick runs every 100 ms at Background priority
        // from construction on.
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(100), DispatcherPriority.Background, Tick, Dispatcher);
        // Rendering is a static event raised before each frame WPF draws; it keeps this view
        // referenced until detached.
        System.Windows.Media.CompositionTarget.Rendering += RenderFrame;
        // The sim is read at the high rate only while the page shows.
        IsVisibleChanged += (_, _) => { if (_closed || IsVisible == _highRateLease) return; _highRateLease = IsVisible; _telemetry.SetPitwallHighRate(IsVisible); };
        // Queued on the dispatcher; before the view is unlocked an account change does nothing.
        AccountSession.Current.Changed += () => Dispatcher.BeginInvoke(() => { if (IsUnlocked) NavigateSection(CurrentSection); });
        CheckAccess();
    }

    /// <summary>Asks the account service once; the view unlocks afterwards, and the Overview opens only with the module's access.</summary>
    private async void CheckAccess()
    {
        if (_checking || _closed) return;
        _checking = true;
        try { await AccountSession.Current.CheckAccessAsync(OverviewModule); }
        finally { _checking = false; }
        // The view may close while the check is awaited; then it stays locked.
        if (_closed) return;
        IsUnlocked = true;
        NavigateSection(CurrentSection);
    }

    /// <summary>
    /// Only a request for the session now shown opens the lap history; one from an older session is
    /// ignored.
    /// </summary>
    void ModuleLaptimesWindow.IOwner.OpenLapHistory(string session) { if (session == _sessionIdentity) OpenLapHistory(); }

    private void ApplyLayout()
    {
        // Set while controls take the saved values, so their change handlers, such as the
        // LineFlash one, do not queue a save.
        _applyingLayout = true;
        try
        {
            LineFlashSelector.SelectedValue = _layout.LineFlash;
            _inputWindow.SelectedItem = _layout.InputWindowSeconds; _inputChart.WindowSeconds = _layout.InputWindowSeconds;
            _inputDelay.Value = _layout.InputDelaySeconds;
            // Column 0 stays first; the others take the saved order, unknown headers keep theirs.
            var order = _layout.ColumnOrder.ToList();
            // With columns A, B, C, D and a saved order of D, B: D gets DisplayIndex 1, B gets 2,
            // C keeps its own. With four columns only saved positions 0 to 2 fit; later entries
            // are skipped.
            foreach (var column in TimingGrid.Columns.Skip(1))
                if (order.IndexOf(column.Header.ToString()!) is var index and >= 0 && index + 1 < TimingGrid.Columns.Count) column.DisplayIndex = index + 1;
            LayoutEditor.Visibility = _editing ? Visibility.Visible : Visibility.Collapsed;
            EditLayoutButton.IsEnabled = !_editing;
            if (_widgetHosts.Count > 0) ApplyWidgetLayout();
        }
        finally { _applyingLayout = false; }
    }

    /// <summary>
    /// Only I/O and access errors are caught and reported as false with a German status; other
    /// exceptions reach the caller.
    /// </summary>
    private bool PersistLayout()
    {
        try
        {
            _layout.Write(_layoutPath);
            LayoutSaveStatus.Text = "Layout gespeichert.";
            return true;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            DebugLogger.Log("Pitwall-Layout nicht gespeichert: " + ex.Message);
            LayoutSaveStatus.Text = "Layout konnte nicht gespeichert werden.";
            return false;
        }
    }

    private void EditLayout_Click(object sender, RoutedEventArgs e)
    {
        // Entering again would overwrite the snapshot, so a running edit, a closed view or a
        // locked view does nothing.
        if (_editing || _closed || !IsUnlocked) return;
        // with copies only the record, so Widgets and ClassColors are copied too; otherwise edits
        // would change the snapshot as well.
        _layoutBeforeEdit = _layout with { Widgets = new(_layout.Widgets), ClassColors = new(_layout.ClassColors) };
        _editing = true; _mapExpanded = false;
        LayoutEditorContent.Children.Clear();
        var cancel = new LocalButton { Content = "Änderungen verwerfen", Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        // Discarding puts the snapshot back, marks it dirty and goes through the save path, so the
        // old layout is written and edit mode ends.
        cancel.Click += (_, _) => { _layout = _layoutBeforeEdit; _layoutDirty = true; SaveLayout_Click(cancel, new RoutedEventArgs()); };
        LayoutEditorContent.Children.Add(cancel);
        BuildPositionEditor(LayoutEditorContent);
        BuildMapAppearanceEditor(LayoutEditorContent);
        ApplyLayout(); PositionLayoutEditor();
    }

    /// <summary>Leaves edit mode after the layout is written; a failed write keeps edit mode, so nothing is lost.</summary>
    private void SaveLayout_Click(object sender, RoutedEventArgs e)
    {
        if (!_editing) return;
        // FlushLayoutSave(true) returning false keeps edit mode and the unsaved layout.
        if (!FlushLayoutSave(true)) return;
        // Drag state is cleared so a drag begun in edit mode does not continue afterwards.
        _editing = false; _dragWidget = null; _dragStart = null;
        ApplyLayout();
        Paint(force: true);
    }

    private void ApplyClassColor(int id, string original, TextBox input, Action paintPick)
    {
        string text = input.Text.Trim();
        // Exactly # and six hex digits: "#1a2B3c" passes, "#FFF" and "1A2B3C" turn the border
        // orange-red and change nothing.
        if (!Regex.IsMatch(text, "^#[0-9A-Fa-f]{6}$")) { input.BorderBrush = Brushes.OrangeRed; return; }
        input.BorderBrush = Brushes.Gray;
        // The class's own colour removes the override rather than storing a copy of it.
        if (string.Equals(text, original, StringComparison.OrdinalIgnoreCase)) _layout.ClassColors.Remove(id);
        else _layout.ClassColors[id] = text.ToUpperInvariant();
        // Written at once rather than queued; a failure shows only in the save status.
        paintPick(); PersistLayout(); Paint(force: true);
    }

    /// <summary>Lists the events of the chosen class, newest first, naming the car as the selector says; a double click jumps the replay there.</summary>
    private void RefreshEvents()
    {
        int classId = EventClassFilter.SelectedValue is int id ? id : -1;
        string name = EventNameSelector.SelectedValue as string ?? "Number";
        // Each item reads time, two spaces, then driver, team or car as chosen (any other value
        // shows the car), " · " and the translated message; Tag keeps the event for the double
        // click.
        EventList.ItemsSource = _model.Events.Where(entry => classId == -1 || entry.ClassId == classId)
            .Select(entry => new ListBoxItem { Tag = entry, Foreground = Foreground, Content = entry.Time + "  " + (name == "Driver" ? entry.Driver : name == "Team" ? entry.Team : entry.Car) + " · " + ModuleLanguage.Text(entry.Message) }).ToArray();
    }

    private FrameworkElement CreatePitReadback()
    {
        var panel = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
        panel.Children.Add(new LocalTextBlock { Text = "BOXENEINSTELLUNGEN IM AUTO", FontSize = 10, Foreground = Brushes.Silver, Margin = new Thickness(0, 4, 0, 2) });
        _pitReadbackGrid = new Grid();
        _pitReadbackGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        _pitReadbackGrid.ColumnDefinitions.Add(new ColumnDefinition());
        // Eight rows of a 130-wide caption and a value starting as "—"; _pitActual maps each key
        // to its value block for later updates.
        foreach (var (key, label) in new[] { ("Fuel", "Nachtanken"), ("Refuel", "Tanken"), ("Front", "Reifen vorn L / R"), ("Rear", "Reifen hinten L / R"), ("Repair", "Fast Repair"), ("Auto", "Auto-Tanken"), ("Active", "Auto-Tanken aktiv"), ("Margin", "Reserve") })
        {
            int row = _pitReadbackGrid.RowDefinitions.Count;
            _pitReadbackGrid.RowDefinitions.Add(new RowDefinition());
            var caption = new LocalTextBlock { Text = label, FontSize = 11, Foreground = Brushes.Silver };
            var value = new LocalTextBlock { Text = "—", FontSize = 11 };
            Grid.SetRow(caption, row); Grid.SetRow(value, row); Grid.SetColumn(value, 1);
            _pitReadbackGrid.Children.Add(caption); _pitReadbackGrid.Children.Add(value);
            _pitActual[key] = value;
        }
        // _pitReadbackUnavailable is a single element and can have only one parent, so the
        // readback is built once.
        panel.Children.Add(_pitReadbackGrid); panel.Children.Add(_pitReadbackUnavailable);
        return panel;
    }

    /// <summary>No video source is known for the team room, so the card holds an empty host and a note.</summary>
    private FrameworkElement CreateVideoWidget()
    {
        // _videoHost is one shared element placed in the card, so this widget is built once.
        _videoHost.Children.Add(new LocalTextBlock { Text = "Kein Videosignal verbunden.", Foreground = Brushes.Silver, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        return new Border { Style = (Style)Resources["Card"], Child = _videoHost };
    }

    /// <summary>Starts no player: no video source is known for the page, so _video stays empty.</summary>
    private void EnsureVideoView() { }

    /// <summary>Publishing to a phone needs paired keys; no pairing exists in this build, so nothing is sent.</summary>
    private void PublishMobile()
    {
        if (_mobileKeys is null || _mobileBusy) return;
    }

    private void StopMobile() { _mobileKeys = null; _mobileBusy = false; }
}
