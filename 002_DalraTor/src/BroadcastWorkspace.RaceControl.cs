/*
 * Lets the operator lay out the race-control workspace's widgets freely, and records and shares
 * race-control audit entries. Widget positions and sizes are kept in logical units of a 1240×680
 * reference surface in _state.RaceControlLayout. ApplyRaceWidgetGeometry maps them onto the real
 * grid through _raceWorkspaceScale, which UpdateRaceWorkspaceScale recomputes whenever the grid's
 * size changes. Resize thumbs write new sizes into the layout during the drag and save the
 * workspace when the drag completes. The second half builds readiness reports and diagnostic
 * snapshots, and writes operational and command-failure log entries, sending them to the room when
 * the local role allows it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Calnevo.Localization;

namespace DalraTor;

public partial class BroadcastWorkspace
{
    /// <summary>
    /// Attaches a bottom-right resize thumb and a left accent bar to a widget. The thumb's Tag is
    /// the widget key that the drag handlers later resolve through GetRaceWidget. Thumbs start
    /// collapsed; ApplyRaceControlLayout shows them only in edit mode.
    /// </summary>
    private void AddRaceResizeHandle(FrameworkElement widget, string tag)
    {
        var handle = new Thumb
        {
            Tag = tag,
            Width = 22,
            Height = 22,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Cursor = Cursors.SizeNWSE,
            Visibility = Visibility.Collapsed,
            Template = (ControlTemplate)FindResource("RaceResizeHandleTemplate")
        };
        handle.DragDelta += RaceResizeHandle_DragDelta;
        handle.DragStarted += RaceResizeHandle_DragStarted;
        handle.DragCompleted += RaceResizeHandle_DragCompleted;
        // A Border holds only one child, so its content is wrapped in an overlay Grid that can
        // stack the content, the accent bar and the thumb.
        if (widget is Border rowBorder)
        {
            var oldChild = rowBorder.Child;
            rowBorder.Child = null;
            // The padding moves onto the inner content border and the outer border gets zero
            // padding. Without this the overlay, and with it the thumb, would sit inset from the
            // widget's real corner.
            var padding = rowBorder.Padding;
            rowBorder.Padding = new Thickness(0);
            var overlay = new Grid();
            if (oldChild != null)
            {
                var content = new Border { Padding = padding, Child = oldChild };
                overlay.Children.Add(content);
            }
            var accentBar = new Border { Width = 3, Height = 40, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Background = (Brush)FindResource("Accent"), IsHitTestVisible = false };
            Panel.SetZIndex(accentBar, 19);
            overlay.Children.Add(accentBar);
            // Z-index 20 keeps the thumb above the accent bar (19) and the content, so it receives
            // the mouse. The bar is not hit-testable either.
            Panel.SetZIndex(handle, 20);
            overlay.Children.Add(handle);
            rowBorder.Child = overlay;
        }
        else if (widget is Panel panel)
        {
            // Panels (z.B. der MessagesWidgetContainer) und andere Container: Handle direkt als Kind.
            // Akzentbalken unter den Handle legen.
            var accentBar = new Border { Width = 3, Height = 40, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Background = (Brush)FindResource("Accent"), IsHitTestVisible = false };
            Panel.SetZIndex(accentBar, 19);
            panel.Children.Add(accentBar);
            if (panel is Grid grid)
            {
                // Spanning every row and column lets the bottom/right alignment reach the grid's
                // outer corner instead of the corner of cell 0,0.
                Grid.SetRowSpan(handle, Math.Max(1, grid.RowDefinitions.Count));
                Grid.SetColumnSpan(handle, Math.Max(1, grid.ColumnDefinitions.Count));
            }
            Panel.SetZIndex(handle, 20);
            panel.Children.Add(handle);
        }
        // Every handle is tracked here, whatever branch ran, so that ApplyRaceControlLayout can
        // toggle its visibility.
        _raceResizeHandles.Add(handle);
    }

    private void RaceResizeHandle_DragDelta(object sender, DragDeltaEventArgs e)
    {
        // Resizing is ignored unless the layout edit toggle is on, even though the thumb still
        // raises drag events.
        if (sender is not Thumb { Tag: string tag } || EditRaceLayoutToggle.IsChecked != true)
            return;
        var widget = GetRaceWidget(tag);
        var (oldX, oldY) = GetRaceWidgetOffset(tag);
        // Per-widget minimum sizes in logical units. For example, Messages gets at least 420×150,
        // Decision 280×280 and Track 280×210.
        var minWidth = tag == "Messages" || tag == "Timing" ? 420d : 280d;
        var minHeight = tag == "Decision" ? 280d : tag == "Messages" || tag == "Timing" ? 150d : tag == "SafetyCar" || tag == "Flags" ? 260d : 210d;
        // The maximum keeps the widget inside the logical workspace from its current offset.
        // Math.Max makes sure the range never inverts when the offset leaves less room than the
        // minimum.
        var maxWidth = Math.Max(minWidth, RaceWidgetGrid.ActualWidth / _raceWorkspaceScale - oldX);
        var maxHeight = Math.Max(minHeight, RaceWidgetGrid.ActualHeight / _raceWorkspaceScale - oldY);
        // Cursor-Delta auf die logische Arbeitsfläche umrechnen.
        var pointer = Mouse.GetPosition(RaceWidgetGrid);
        // The size is measured from the pointer's total travel since DragStarted, not from
        // per-event deltas, so rounding errors don't build up. At scale 0.5, a start width of 400
        // and 100 px of travel give 400 + 100/0.5 = 600 before clamping.
        _resizeDesiredWidth = Math.Clamp(_resizeStartWidth + (pointer.X - _resizePointerStart.X) / _raceWorkspaceScale, minWidth, maxWidth);
        _resizeDesiredHeight = Math.Clamp(_resizeStartHeight + (pointer.Y - _resizePointerStart.Y) / _raceWorkspaceScale, minHeight, maxHeight);
        widget.Width = _resizeDesiredWidth;
        widget.Height = _resizeDesiredHeight;
        widget.HorizontalAlignment = HorizontalAlignment.Left;
        widget.VerticalAlignment = VerticalAlignment.Top;
        // The new size is written into the layout on every delta, which is what DragCompleted
        // later saves.
        SetRaceWidgetSize(tag, _resizeDesiredWidth, _resizeDesiredHeight);
        // The old offset is reused, so the widget grows from a fixed top-left corner.
        ApplyRaceWidgetGeometry(widget, oldX, oldY, _resizeDesiredWidth, _resizeDesiredHeight);
        // The track map is drawn to the widget's size, so it must be redrawn while its size
        // changes.
        if (tag == "Track")
            RenderLiveTrackMap();
    }

    /// <summary>
    /// Writes a size into the layout model. Advanced widgets take precedence over the built-in
    /// names, and an unknown tag changes nothing.
    /// </summary>
    private void SetRaceWidgetSize(string tag, double width, double height)
    {
        var layout = _state.RaceControlLayout;
        if (layout.AdvancedWidgets.TryGetValue(tag, out var custom))
        {
            custom.Width = width;
            custom.Height = height;
            return;
        }

        switch (tag)
        {
            case "Track":
                layout.TrackWidth = width;
                layout.TrackHeight = height;
                break;
            case "Review":
                layout.ReviewWidth = width;
                layout.ReviewHeight = height;
                break;
            case "Decision":
                layout.DecisionWidth = width;
                layout.DecisionHeight = height;
                break;
            case "Messages":
                layout.MessagesWidth = width;
                layout.MessagesHeight = height;
                break;
            case "Timing":
                layout.TimingWidth = width;
                layout.TimingHeight = height;
                break;
            case "SafetyCar":
                layout.SafetyCarWidth = width;
                layout.SafetyCarHeight = height;
                break;
            case "Flags":
                layout.FlagsWidth = width;
                layout.FlagsHeight = height;
                break;
        }
    }

    /// <summary>
    /// Records the baseline that DragDelta measures from. The desired size starts at the current
    /// size, so a drag without movement leaves it unchanged.
    /// </summary>
    private void RaceResizeHandle_DragStarted(object sender, DragStartedEventArgs e)
    {
        if (sender is not Thumb { Tag: string tag }) return;
        var widget = GetRaceWidget(tag);
        _resizeDesiredWidth = widget.ActualWidth;
        _resizeDesiredHeight = widget.ActualHeight;
        _resizeStartWidth = widget.ActualWidth;
        _resizeStartHeight = widget.ActualHeight;
        // The pointer is taken relative to RaceWidgetGrid, the same reference DragDelta uses.
        _resizePointerStart = Mouse.GetPosition(RaceWidgetGrid);
    }

    /// <summary>
    /// Resolves a tag to its element. Advanced widgets are looked up first.
    /// </summary>
    private FrameworkElement GetRaceWidget(string tag)
    {
        if (_advancedWidgets.TryGetValue(tag, out var advanced)) return advanced;
        // "Messages", and any tag not listed here, falls to the default arm. That arm returns the
        // messages container, or the grid itself when the container is null.
        return tag switch
        {
            "Track" => TrackMapWidget,
            "Review" => IncidentReviewWidget,
            "Decision" => DecisionWidget,
            "Timing" => TimingWidget,
            "SafetyCar" => SafetyCarWidget,
            "Flags" => FlagsWidget,
            _ => MessagesWidgetContainer ?? RaceWidgetGrid
        };
    }

    /// <summary>
    /// The sizes are already in the layout from DragDelta, so this step only has to persist the
    /// workspace.
    /// </summary>
    private void RaceResizeHandle_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        CaptureRaceControlLayout();
        SaveWorkspace();
    }

    private void RaceWidgetToggle_Changed(object sender, RoutedEventArgs e)
    {
        // ApplyRaceControlLayout sets the toggles' IsChecked itself, which raises this event
        // again. The flag stops that from re-entering, and IsInitialized stops calls made while
        // XAML is still loading.
        if (_applyingRaceLayout || !IsInitialized) return;
        ApplyRaceControlLayout(readToggles: true);
    }

    /// <summary>
    /// Syncs the visibility toggles and the layout model in one direction: from the toggles when
    /// readToggles is true, otherwise from the model. It then applies visibility and geometry and
    /// saves. Each tag in _advancedWidgetToggles and _advancedWidgets must exist in
    /// layout.AdvancedWidgets, or the indexer throws.
    /// </summary>
    private void ApplyRaceControlLayout(bool readToggles = false)
    {
        // Named XAML elements are null before initialization, so the method does nothing then.
        if (TrackMapWidget == null) return;
        var layout = _state.RaceControlLayout;
        _applyingRaceLayout = true;
        if (readToggles)
        {
            layout.TrackMapVisible = TrackWidgetToggle.IsChecked == true;
            layout.ReviewVisible = ReviewWidgetToggle.IsChecked == true;
            layout.DecisionVisible = DecisionWidgetToggle.IsChecked == true;
            layout.MessagesVisible = MessagesWidgetToggle.IsChecked == true;
            layout.TimingVisible = TimingWidgetToggle.IsChecked == true;
            layout.SafetyCarVisible = SafetyCarWidgetToggle.IsChecked == true;
            layout.FlagsVisible = FlagsWidgetToggle.IsChecked == true;
            foreach (var (tag, toggle) in _advancedWidgetToggles)
                layout.AdvancedWidgets[tag].Visible = toggle.IsChecked == true;
        }
        else
        {
            TrackWidgetToggle.IsChecked = layout.TrackMapVisible;
            ReviewWidgetToggle.IsChecked = layout.ReviewVisible;
            DecisionWidgetToggle.IsChecked = layout.DecisionVisible;
            MessagesWidgetToggle.IsChecked = layout.MessagesVisible;
            TimingWidgetToggle.IsChecked = layout.TimingVisible;
            SafetyCarWidgetToggle.IsChecked = layout.SafetyCarVisible;
            FlagsWidgetToggle.IsChecked = layout.FlagsVisible;
            foreach (var (tag, toggle) in _advancedWidgetToggles)
                toggle.IsChecked = layout.AdvancedWidgets[tag].Visible;
        }

        TrackMapWidget.Visibility = layout.TrackMapVisible ? Visibility.Visible : Visibility.Collapsed;
        IncidentReviewWidget.Visibility = layout.ReviewVisible ? Visibility.Visible : Visibility.Collapsed;
        DecisionWidget.Visibility = layout.DecisionVisible ? Visibility.Visible : Visibility.Collapsed;
        if (MessagesWidgetContainer != null) MessagesWidgetContainer.Visibility = layout.MessagesVisible ? Visibility.Visible : Visibility.Collapsed;
        TimingWidget.Visibility = layout.TimingVisible ? Visibility.Visible : Visibility.Collapsed;
        SafetyCarWidget.Visibility = layout.SafetyCarVisible ? Visibility.Visible : Visibility.Collapsed;
        FlagsWidget.Visibility = layout.FlagsVisible ? Visibility.Visible : Visibility.Collapsed;
        foreach (var (tag, widget) in _advancedWidgets)
            widget.Visibility = layout.AdvancedWidgets[tag].Visible ? Visibility.Visible : Visibility.Collapsed;

        // Default positions are written only once, and the flag is saved with the workspace. They
        // fit the 1240×680 reference: Decision ends at 870 + 370 = 1240, and the lowest widgets
        // end at 640. Safety Car and Flags keep whatever values the model already holds.
        if (!layout.FreeLayoutInitialized)
        {
            // Fachliches Race-Control-Bedienlayout: größere Wand oben, große Log-Wand unten.
            layout.TrackX = 0; layout.TrackY = 0; layout.TrackWidth = 480; layout.TrackHeight = 310;
            layout.ReviewX = 500; layout.ReviewY = 0; layout.ReviewWidth = 350; layout.ReviewHeight = 310;
            layout.DecisionX = 870; layout.DecisionY = 0; layout.DecisionWidth = 370; layout.DecisionHeight = 640;
            layout.MessagesX = 0; layout.MessagesY = 330; layout.MessagesWidth = 850; layout.MessagesHeight = 310;
            layout.TimingX = 0; layout.TimingY = 390; layout.TimingWidth = 850; layout.TimingHeight = 250;
            layout.FreeLayoutInitialized = true;
        }
        ApplyRaceWidgetGeometry(TrackMapWidget, layout.TrackX, layout.TrackY, layout.TrackWidth, layout.TrackHeight);
        ApplyRaceWidgetGeometry(IncidentReviewWidget, layout.ReviewX, layout.ReviewY, layout.ReviewWidth, layout.ReviewHeight);
        ApplyRaceWidgetGeometry(DecisionWidget, layout.DecisionX, layout.DecisionY, layout.DecisionWidth, layout.DecisionHeight);
        ApplyRaceWidgetGeometry(TimingWidget, layout.TimingX, layout.TimingY, layout.TimingWidth, layout.TimingHeight);
        ApplyRaceWidgetGeometry(SafetyCarWidget, layout.SafetyCarX, layout.SafetyCarY, layout.SafetyCarWidth, layout.SafetyCarHeight);
        ApplyRaceWidgetGeometry(FlagsWidget, layout.FlagsX, layout.FlagsY, layout.FlagsWidth, layout.FlagsHeight);
        foreach (var (tag, widget) in _advancedWidgets)
        {
            var state = layout.AdvancedWidgets[tag];
            ApplyRaceWidgetGeometry(widget, state.X, state.Y, state.Width, state.Height);
        }
        if (MessagesWidgetContainer != null) ApplyRaceWidgetGeometry(MessagesWidgetContainer, layout.MessagesX, layout.MessagesY, layout.MessagesWidth, layout.MessagesHeight);
        // Queued on the dispatcher rather than called directly, so the scale is recalculated after
        // the current work. UpdateRaceWorkspaceScale returns early while the grid still has no
        // size.
        Dispatcher.BeginInvoke(UpdateRaceWorkspaceScale);
        var edit = EditRaceLayoutToggle.IsChecked == true;
        // The fixed splitters are always hidden. In free layout, resizing is done only through the
        // thumbs.
        TrackReviewSplitter.Visibility = Visibility.Collapsed;
        ReviewDecisionSplitter.Visibility = Visibility.Collapsed;
        MessagesHeightSplitter.Visibility = Visibility.Collapsed;
        foreach (var handle in _raceResizeHandles)
            handle.Visibility = edit ? Visibility.Visible : Visibility.Collapsed;
        // Cleared before saving, so toggle events after this point are handled normally again.
        _applyingRaceLayout = false;
        SaveWorkspace();
    }

    /// <summary>
    /// Places one widget using logical coordinates. Width and height stay logical, a ScaleTransform
    /// shrinks how the widget is drawn, and the position is converted to screen pixels.
    /// </summary>
    private void ApplyRaceWidgetGeometry(FrameworkElement widget, double x, double y, double width, double height)
    {
        // The logical workspace is the grid's real size divided by the scale. The floor of 1 keeps
        // Fit from getting a zero-sized area before the first layout pass.
        var workspaceWidth = Math.Max(1d, RaceWidgetGrid.ActualWidth / _raceWorkspaceScale);
        var workspaceHeight = Math.Max(1d, RaceWidgetGrid.ActualHeight / _raceWorkspaceScale);
        // The rectangle returned by WidgetLayoutPolicy.Fit is what gets applied, not the stored
        // values themselves.
        var visible = WidgetLayoutPolicy.Fit(x, y, width, height, workspaceWidth, workspaceHeight, 1d, 1d);
        widget.Width = visible.Width;
        widget.Height = visible.Height;
        widget.Margin = new Thickness(0);
        widget.HorizontalAlignment = HorizontalAlignment.Left;
        widget.VerticalAlignment = VerticalAlignment.Top;
        // With the origin at (0,0), scaling leaves the widget's top-left corner fixed, so the
        // scaled position below lines up with it.
        widget.RenderTransform = new ScaleTransform(_raceWorkspaceScale, _raceWorkspaceScale);
        widget.RenderTransformOrigin = new Point(0, 0);
        // At scale 0.5 a logical X of 500 becomes 250 px.
        Canvas.SetLeft(widget, visible.X * _raceWorkspaceScale);
        Canvas.SetTop(widget, visible.Y * _raceWorkspaceScale);
    }

    private void RaceWidgetSplitter_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        CaptureRaceControlLayout();
        SaveWorkspace();
    }

    private void CaptureRaceControlLayout()
    {
    }

    /// <summary>
    /// Every size change of the grid recomputes the scale and re-places all widgets.
    /// </summary>
    private void RaceWidgetGrid_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateRaceWorkspaceScale();

    private void UpdateRaceWorkspaceScale()
    {
        // The logical reference surface that the default layout is designed for.
        const double w = 1240d, h = 680d;
        // The method is skipped until the grid has a real size and state is loaded, because
        // SizeChanged can fire before either is true.
        if (RaceWidgetGrid.ActualWidth <= 0 || RaceWidgetGrid.ActualHeight <= 0 || _state == null) return;
        // The smaller axis ratio keeps the whole surface visible. A 930×680 grid gives min(0.75,
        // 1) = 0.75, and a larger grid is capped at 1 so nothing is enlarged. A 300×200 grid gives
        // 0.24, which is raised to 0.35.
        _raceWorkspaceScale = Math.Clamp(Math.Min(RaceWidgetGrid.ActualWidth / w, RaceWidgetGrid.ActualHeight / h), 0.35, 1d);
        var layout = _state.RaceControlLayout;
        ApplyRaceWidgetGeometry(TrackMapWidget, layout.TrackX, layout.TrackY, layout.TrackWidth, layout.TrackHeight);
        ApplyRaceWidgetGeometry(IncidentReviewWidget, layout.ReviewX, layout.ReviewY, layout.ReviewWidth, layout.ReviewHeight);
        ApplyRaceWidgetGeometry(DecisionWidget, layout.DecisionX, layout.DecisionY, layout.DecisionWidth, layout.DecisionHeight);
        ApplyRaceWidgetGeometry(TimingWidget, layout.TimingX, layout.TimingY, layout.TimingWidth, layout.TimingHeight);
        ApplyRaceWidgetGeometry(SafetyCarWidget, layout.SafetyCarX, layout.SafetyCarY, layout.SafetyCarWidth, layout.SafetyCarHeight);
        ApplyRaceWidgetGeometry(FlagsWidget, layout.FlagsX, layout.FlagsY, layout.FlagsWidth, layout.FlagsHeight);
        foreach (var (tag, widget) in _advancedWidgets)
        {
            var state = layout.AdvancedWidgets[tag];
            ApplyRaceWidgetGeometry(widget, state.X, state.Y, state.Width, state.Height);
        }
        if (MessagesWidgetContainer != null) ApplyRaceWidgetGeometry(MessagesWidgetContainer, layout.MessagesX, layout.MessagesY, layout.MessagesWidth, layout.MessagesHeight);
    }

    /// <summary>
    /// Fills the race view with a fixed five-car sample session and a loaded track map, so the view
    /// has something to show without live telemetry.
    /// </summary>
    private void ShowRaceControlDemo()
    {
        var cars = new[]
        {
            new RaceCarItem { CarIdx=0, Number="117", Driver="L. Hartmann", CarClass="GT3", Position=1, Lap=18, LapDistance=.08 },
            new RaceCarItem { CarIdx=1, Number="27", Driver="M. Weber", CarClass="GT3", Position=2, Lap=18, LapDistance=.97 },
            new RaceCarItem { CarIdx=2, Number="91", Driver="J. Larsen", CarClass="GT3", Position=3, Lap=18, LapDistance=.72 },
            new RaceCarItem { CarIdx=3, Number="14", Driver="A. Miller", CarClass="GT3", Position=4, Lap=18, LapDistance=.48, OnPitRoad=true },
            new RaceCarItem { CarIdx=4, Number="55", Driver="C. Novak", CarClass="GT3", Position=5, Lap=18, LapDistance=.29 }
        };
        _lastRaceSnapshot = new RaceControlSnapshot(false, "Algarve Grand Prix Chicanes · BEISPIEL", "algarve_gpchicane", 15, 0, 1122, 2520, 28, "Racing", "Green", true, "NotPacing", cars);
        _activeTrackMap = _trackMaps.Load("algarve_gpchicane");
        TrackNameText.Text = _lastRaceSnapshot.TrackName;
        SessionClockText.Text = "DEMO · 00:18:42 · 5 FAHRZEUGE";
        IRacingStatusText.Text = "IRACING · OFFLINE-DEMO";
        // The map is drawn later on the dispatcher, after the text and state changes above.
        Dispatcher.BeginInvoke(RenderLiveTrackMap);
    }

    private void UpdateIncidentCount()
    {
        // Counts every incident whose status is not exactly "GESCHLOSSEN". The comparison is
        // case-sensitive, so any other spelling counts as open.
        OpenIncidentsText.Text = $"{_state.Incidents.Count(i => i.Status != "GESCHLOSSEN")} OFFEN";
    }

    private void AddActivity(string text)
    {
        // New entries go to the top and use local time.
        ActivityList.Items.Insert(0, $"{DateTime.Now:HH:mm}  {text}");
        // The list is capped at 50 entries, and the oldest entries at the bottom are dropped
        // first.
        while (ActivityList.Items.Count > 50)
            ActivityList.Items.RemoveAt(ActivityList.Items.Count - 1);
    }

    /// <summary>
    /// Runs the readiness policy on the current connection, track, room, participant and incident
    /// state. It logs a one-line summary such as "7/9 · NICHT BEREIT" and returns the full report
    /// text.
    /// </summary>
    private string CreateRaceControlReadinessReport()
    {
        var result = RaceControlReadinessPolicy.Evaluate(
            new RaceControlReadinessInput(
                CreateEffectiveIRacingDiagnosticSnapshot(),
                _activeTrackMap is not null,
                _room.HasActiveRoomSession,
                _room.IsConnected,
                _roomParticipants.Values.ToArray(),
                _stewardAvailability.PendingDisconnects,
                _state.Incidents.ToArray()));
        var report = result.ToDisplayText();
        // A fresh GUID gives every check its own log entry, even when the results repeat.
        var entryId = $"readiness:{Guid.NewGuid():N}";
        const string category = "RENNLEITUNGS-CHECK";
        var operatorName = OperatorNameBox.Text.Trim();
        RecordRaceControlLog(entryId, operatorName, category, $"{result.Passed}/{result.Checks.Count} · {(result.IsReady ? "BEREIT" : "NICHT BEREIT")}");
        AddActivity($"Rennleitungs-Check: {result.Passed}/{result.Checks.Count} bestanden");
        return report;
    }

    /// <summary>
    /// Prefers this machine's own telemetry. A participant without its own iRacing connection gets
    /// a snapshot built from the host's shared race data, but only while that data is at most 2
    /// seconds old.
    /// </summary>
    private IRacingDiagnosticSnapshot CreateEffectiveIRacingDiagnosticSnapshot()
    {
        var ownTelemetry = _iracing.CreateDiagnosticSnapshot();
        // A timestamp that was never set counts as infinitely old, so such a snapshot is never
        // used.
        var remoteAge = _lastRemoteRaceSnapshotUtc == default ? double.PositiveInfinity : (DateTime.UtcNow - _lastRemoteRaceSnapshotUtc).TotalSeconds;
        var remote = _lastRaceSnapshot;
        // Own telemetry wins if it is connected, if this side is the host, if there is no room
        // session or remote data, or if the data is stale.
        if (ownTelemetry.IsConnected || _room.IsIRacingHost || !_room.HasActiveRoomSession || remote is null || remoteAge > 2d)
            return ownTelemetry;

        // Cameras are grouped by their (number, name) pair, which produces one group entry for
        // each distinct pair.
        var cameras = _raceContext.Cameras.ToArray();
        var cameraGroups = cameras.GroupBy(camera => (camera.GroupNumber, camera.GroupName))
            .Select(group => new CameraGroupItem { Number = group.Key.GroupNumber, Name = group.Key.GroupName }).ToArray();
        // Marked as connected, with an age clamped to zero in case the clock went back. No
        // diagnostic frames are attached.
        return new IRacingDiagnosticSnapshot(
            DateTime.UtcNow,
            true,
            _lastRemoteRaceSnapshotUtc,
            Math.Max(0, remoteAge),
            remote.SessionKey,
            remote.SessionNumber,
            remote.TrackName,
            remote.TrackMapKey,
            remote.TrackTurnCount,
            remote.IsOnTrack,
            remote.Cars.Count,
            remote.SessionState,
            remote.SessionTime,
            remote.Cars,
            cameraGroups,
            cameras,
            Array.Empty<IRacingDiagnosticFrame>());
    }

    private void RecordIRacingStatus(string status)
    {
        // The status log policy decides from the status and the time whether to record it, so
        // unchanged statuses can be left out of the log.
        if (!_iracingStatusLogPolicy.ShouldRecord(status, DateTime.UtcNow)) return;
        RecordAndShareOperationalLog("IRACING-STATUS", OperationalStatusLogPolicy.Normalize(status));
    }

    /// <summary>
    /// Always logs locally; author falls back to "SYSTEM" when no operator name is entered. Only a
    /// connected iRacing host sends the entry to the room.
    /// </summary>
    private void RecordAndShareOperationalLog(string category, string details)
    {
        var entryId = $"operational:{Guid.NewGuid():N}";
        var author = string.IsNullOrWhiteSpace(OperatorNameBox.Text) ? "SYSTEM" : OperatorNameBox.Text.Trim();
        RecordRaceControlLog(entryId, author, category, details);
        // The send is not awaited, so the local log doesn't wait on the network. The message
        // carries the category in Text and the details in Command.
        if (_room.IsConnected && _room.IsIRacingHost)
            _ = _room.SendAsync(new RoomMessage { Type = "operational-audit", RequestId = entryId, Sender = author, Text = category, Command = details });
    }

    /// <summary>
    /// Logs a failed command locally and then tries to share it. The command is cut to 180
    /// characters and the reason to 110, and both are flattened to one line.
    /// </summary>
    private async Task RecordCommandFailureAsync(string requestId, string auditType, string category, string command, string reason)
    {
        // Adding ":failure:" and a GUID keeps the entry separate from the request's own log
        // entries.
        var requestFailureId = $"{requestId}:failure:{Guid.NewGuid():N}";
        var normalizedCommand = NormalizeAuditText(command, 180);
        var normalizedReason = NormalizeAuditText(reason, 110);
        RecordRaceControlLog(requestFailureId, OperatorNameBox.Text.Trim(), category, $"{normalizedCommand} · {normalizedReason}");
        await TryShareCommandAuditAsync(auditType, requestFailureId, normalizedCommand, normalizedReason, success: false);
    }

    /// <summary>
    /// Shares the audit only when the room is connected and the local participant is known and has
    /// a race-control role. In every other case it returns quietly.
    /// </summary>
    private async Task TryShareCommandAuditAsync(string auditType, string requestId, string command, string text, bool success)
    {
        if (!_room.IsConnected) return;
        var local = _roomParticipants.GetValueOrDefault(_room.LocalParticipantId);
        // A local participant missing from _roomParticipants is treated like one without the
        // required role.
        if (local is null || !RaceControlRolePolicy.IsRaceControl(local.Role)) return;
        try
        {
            await _room.SendAsync(new RoomMessage
            {
                Type = auditType,
                Sender = OperatorNameBox.Text.Trim(),
                RequestId = requestId,
                Command = NormalizeAuditText(command, 180),
                Text = NormalizeAuditText(text, 110),
                Success = success
            });
        }
        catch (Exception ex)
        {
            // Send failures are logged locally under the "SYSTEM" author and are not rethrown, so
            // callers can await this without guarding it.
            RecordRaceControlLog($"audit-share:{Guid.NewGuid():N}", "SYSTEM", "PROTOKOLL-FEHLER", auditType + ": " + NormalizeAuditText(ex.Message, 220));
        }
    }

    /// <summary>
    /// Turns text into one line of at most maximum characters. Null becomes empty, CR and LF become
    /// spaces, and runs of spaces collapse into one. For example, "a\r\n  b" becomes "a b".
    /// </summary>
    private static string NormalizeAuditText(string value, int maximum)
    {
        // Only space characters are split on, so tabs stay inside words.
        var compact = string.Join(" ", (value ?? "").Replace('\r', ' ').Replace('\n', ' ')
            .Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // The text is cut by character count, with no ellipsis.
        return compact.Length <= maximum ? compact : compact[..maximum];
    }
}
