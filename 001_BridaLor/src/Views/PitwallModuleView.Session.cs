/*
 * Runs the pitwall module's session. It decides whether the Team or Overview section may be shown,
 * based on account access. It unlocks the room with a password, feeds live or demo telemetry into
 * the model on every tick, and repaints the timing grid, focus panel and track map. RenderFrame
 * throttles screen refreshes and calls Tick. Tick captures input, updates `_model` and calls
 * Paint, which rebuilds the row views only when the model revision or the car order changes.
 * `_rendering` stops selection events that Paint itself raises from running Paint again, and
 * Shutdown (also used by FailClosed) tears everything down once and leaves only the locked panel.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using BridaLor.Pitwall;
using BridaLor.Services;
using BridaLor.Telemetry;
using BridaLor.Vision.Telemetry;

namespace BridaLor.Views;

public partial class PitwallModuleView : UserControl
{
    /// <summary>
    /// Ignores car/number pairs that are not in the current rows. `_operationsFocus` is set to the
    /// same tuple that PaintFocus builds, so PaintFocus does not raise RaceOverviewFocusChanged
    /// again for a selection that came in from outside.
    /// </summary>
    public void SelectOperationsDriver(int index, string number)
    {
            if (!_model.Rows.Any(r => r.CarIdx == index && r.Number == number)) return;
            _focus = index; _operationsFocus = (index, number, _example); PaintFocus();
    }
    /// <summary>
    /// The access key depends on the mode, so race control checks the broadcast grant and the team
    /// view checks the pitwall grant.
    /// </summary>
    string OverviewModule => _raceControl ? "broadcast" : "pitwall";
    bool HasOverviewAccess => AccountSession.Current.HasAccess(OverviewModule);
    static bool TeamFocusField(string key) => key is "Tires" or "Speed" or "Fuel" or "Incidents" or "TC" or "BB" or "ABS";
    public bool IsUnlocked { get; private set; }
    public string CurrentSection { get; private set; } = "Team";
    public void NavigateSection(string section)
    {
        // Saving ends edit mode when it succeeds. If the view is still editing afterwards,
        // navigation is cancelled so unsaved widget changes are not left behind.
        if (_editing) { SaveLayout_Click(this, new RoutedEventArgs()); if (_editing) return; }
        // Race control always ends up on Overview, and any value other than "Overview" maps to
        // Team. The section is recorded before the lock check below, even if nothing is repainted.
        CurrentSection = _raceControl || section == "Overview" ? "Overview" : "Team";
        if (!IsUnlocked || _closed) return;
        // Only Overview needs the grant. Without it the locked panel and an explanation are shown
        // and video stops.
        bool pendingOverview = CurrentSection == "Overview" && !HasOverviewAccess;
        LockedPanel.Visibility = pendingOverview ? Visibility.Visible : Visibility.Collapsed;
        UnlockedPanel.Visibility = pendingOverview ? Visibility.Collapsed : Visibility.Visible;
        if (pendingOverview) { StopVideo(); ErrorText.Text = _raceControl ? "Bitte unter Mein Account anmelden und ReKo-/Broadcast-Freigabe prüfen." : "Für die Pitwall-Ansicht benötigst du eine Freigabe – auch allein oder auf einem zweiten Monitor. Als Fahrer kannst du dem Teamraum kostenlos beitreten."; return; }
        ErrorText.Text = ""; EnsureVideoView();
        TeamView.Visibility = CurrentSection == "Team" ? Visibility.Visible : Visibility.Collapsed;
        WorkspacePanel.Visibility = CurrentSection == "Overview" ? Visibility.Visible : Visibility.Collapsed;
        Paint(force: true);
    }
    public PitwallModuleView(TelemetryManager telemetry) : this(telemetry, PitwallLayoutSettings.DefaultPath) { }
    public PitwallModuleView(TelemetryManager telemetry, string layoutPath) : this(telemetry, layoutPath, false, (Func<FrameworkElement>?)null) { }
    void RenderFrame(object? sender, EventArgs e)
    {
        // Limits ticks to about 61 per second: 1/61 s is about 16.4 ms. On a 60 Hz display (16.7
        // ms per frame) every frame passes. On 144 Hz (6.9 ms) frames at 6.9 and 13.9 ms are
        // skipped and the one at 20.8 ms passes.
        if (!IsVisible || !IsUnlocked || _closed || e is not System.Windows.Media.RenderingEventArgs frame || (frame.RenderingTime - _lastRender).TotalSeconds < 1.0 / 61.0) return;
        _lastRender = frame.RenderingTime;
        Tick(this, EventArgs.Empty);
    }
    void MapSize_Click(object sender, RoutedEventArgs e) { _mapExpanded = !_mapExpanded; ApplyLayout(); }
    void Viewport_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Resizing is ignored while a widget is being dragged, so the workspace does not reflow
        // under the pointer.
        if (_dragWidget is not null) return;
        // Keeps a 30 px margin and a 460 px minimum. A 1000 px viewport gives 970 (landscape); 800
        // gives 770, which is below 900, so portrait.
        Workspace.Width = Math.Max(460, e.NewSize.Width - 30);
        bool portrait = Workspace.Width < 900;
        if (_widgetHosts.Count > 0 && !_editing && _layout.Portrait != portrait)
        {
            // Swaps the active and alternate widget sets, so each orientation keeps its own
            // arrangement and switching back restores the previous one.
            _layout = _layout with { Portrait = portrait, Widgets = _layout.AlternateWidgets, AlternateWidgets = _layout.Widgets };
            QueueLayoutSave();
        }
        if (_widgetHosts.Count > 0) ApplyWidgetLayout();
    }
    void TimingTab_Click(object sender, RoutedEventArgs e) => NavigateSection("Overview");
    void TeamTab_Click(object sender, RoutedEventArgs e) => NavigateSection("Team");
    void Unlock_Click(object sender, RoutedEventArgs e) => AccountSession.Current.OpenAccount?.Invoke();
    /// <summary>
    /// Pressing Enter in the password box starts the same unlock as the button.
    /// </summary>
    async void Password_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) await UnlockAsync(); }
    internal async Task UnlockAsync()
    {
        // Returns early when the view is not marked unlocked, is closed, or the password is empty.
        if (!IsUnlocked || _closed || string.IsNullOrEmpty(AccessPassword.Password)) return;
        UnlockButton.IsEnabled = AccessPassword.IsEnabled = false; ErrorText.Text = "Zugang wird geprüft…";
        // This default error is shown when the account lacks the grant, because then no request is
        // made and `grant` stays null.
        Pitwall.TeamRoomGrant? grant = null; string error = "Nicht angemeldet.";
        if (AccountSession.Current.HasAccess(OverviewModule))
            (grant, error) = await TeamRoomClient.UnlockOperationsInfoAsync(AccessPassword.Password);
        // TeamView gets the result even when it is null, and the password box is cleared whatever
        // the outcome.
        TeamView.ApplyAccess(grant); GC.Collect(); AccessPassword.Clear();
        // Checked again after the await, because Shutdown may have run while the request was
        // pending.
        if (!IsUnlocked || _closed) return;
        // On failure the inputs are enabled again so the user can retry, and the server or login
        // error is shown.
        if (grant is null) { UnlockButton.IsEnabled = AccessPassword.IsEnabled = true; ErrorText.Text = error; return; }
        // On success the model, focus, copied session and setting, and UI signature are reset, so
        // the next paint starts from scratch.
        _model.Reset(); _focus = -1; _copiedSession = _copiedSetting = null; _lastUiSignature = "";
        try
        {
            ErrorText.Text = ""; EnsureVideoView(); CurrentSection = _raceControl ? "Overview" : "Team";
            TeamView.Visibility = CurrentSection == "Team" ? Visibility.Visible : Visibility.Collapsed;
            WorkspacePanel.Visibility = CurrentSection == "Overview" ? Visibility.Visible : Visibility.Collapsed;
            Paint(force: true);
        }
        catch (Exception ex) { ErrorText.Text = ""; DebugLogger.Log("Pitwall-Sichtbarkeit: " + ex); }
    }
    void Example_Click(object sender, RoutedEventArgs e)
    {
        if (!IsUnlocked || _closed || !HasOverviewAccess) return;
        // Toggling restarts the demo clock, so PitwallExample.Capture receives the seconds since
        // the toggle. Clearing `_classSignature` forces both class filters to rebuild for the new
        // data.
        _example = !_example; _exampleStart = DateTime.UtcNow; _model.Reset(); _focus = -1; _classSignature = "";
        ExampleButton.Content = _example ? "LIVE-DATEN" : "DEMO"; Tick(this, EventArgs.Empty);
    }
    void Tick(object? sender, EventArgs e)
    {
        if (!IsUnlocked || _closed) return;
        try
        {
            var input = _example ? PitwallExample.Capture((DateTime.UtcNow - _exampleStart).TotalSeconds) : _telemetry.CaptureVision();
            // TeamView always gets the live vision capture, even in demo mode.
            if (!_raceControl) { var demo = _telemetry.CaptureVision(); TeamView.Tick(demo.Session, demo.Frame); }
            // If access is lost mid-session, video stops and a visible Overview is sent through
            // NavigateSection again, which shows the locked panel. The model is not updated after
            // that.
            if (!HasOverviewAccess) { StopVideo(); if (CurrentSection == "Overview" && WorkspacePanel.Visibility == Visibility.Visible) NavigateSection(CurrentSection); return; }
            _model.Update(input.Session, input.Frame, DateTime.UtcNow);
            if (!_raceControl) PublishMobile();
            _strategySession = input.Session; _strategyFrame = input.Frame;
            PaintWeather(_model.IsLive ? input.Frame.PitwallWeather : null);
            _sessionIdentity = input.Session.SessionIdentity; PaintCameraControls();
            _teamCars = _raceControl ? new System.Collections.Generic.Dictionary<string, TeamCarData>() : TeamVehicleMatcher.Match(TeamView.CaptureRoom(), _sessionIdentity, _example);
            ObserveServices();
            // Counts a frame only when its source timestamp changes and the model is live, so
            // repeated captures of the same frame are not counted.
            if (input.Frame.TimestampUtc != _lastSourceStamp && _model.IsLive) { _sourceFrames++; _lastSourceStamp = input.Frame.TimestampUtc; }
            var seconds = (DateTime.UtcNow - _rateStart).TotalSeconds;
            // The rate is frames divided by elapsed time, e.g. 58 frames over 1.0 s shows "58 Hz".
            // The counter restarts after each window of at least one second.
            if (seconds >= 1) { RateText.Text = _example ? "60-Hz-Ziel · Beispieldaten" : "60-Hz-Ziel · empfangen " + (_sourceFrames / seconds).ToString("0") + " Hz"; _sourceFrames = 0; _rateStart = DateTime.UtcNow; }
            // The first focus goes to the player's car if it is listed, otherwise to the first
            // row.
            if (_focus < 0 && _model.Rows.Count > 0) _focus = _model.Rows.Any(r => r.CarIdx == input.Frame.PlayerCarIdx) ? input.Frame.PlayerCarIdx : _model.Rows[0].CarIdx;
            // The model keeps updating while hidden; only map and grid painting are skipped.
            if (IsVisible)
            {
                TrackMap.TeamCars = _layout.HighlightTeam ? _model.Rows.Where(r => _teamCars.ContainsKey(r.Number)).Select(r => r.CarIdx).ToHashSet() : [];
                TrackMap.FocusCar = _focus; TrackMap.Update(input.Session, input.Frame, _model.IsLive);
                Paint(); PaintPitstop();
            }
        }
        catch (Exception ex) { FailClosed(ex); }
    }
    void Paint(bool force = false)
    {
        // `_rendering` blocks a nested paint while selection changes made by this method raise
        // SelectionChanged.
        if (!IsUnlocked || _closed || _rendering || !HasOverviewAccess) return;
        // Fast path when the model revision is unchanged: only the team highlight and the
        // line-crossing flash, which depends on the current time, are refreshed before the focus
        // panel.
        if (!force && _paintedRevision == _model.Revision) { foreach (var row in _rows) { row.IsTeamCar = _layout.HighlightTeam && _teamCars.ContainsKey(row.Data.Number); row.IsFlashing = PitwallLineCrossing.Flash(_layout.LineFlash, _teamCars.ContainsKey(row.Data.Number), row.Data.LineCrossedUtc, DateTime.UtcNow); } PaintFocus(); return; }
        _rendering = true;
        try
        {
            _paintedRevision = _model.Revision;
            TrackText.Text = _model.Track;
            SourceText.Text = _example ? "BEISPIELDATEN · NICHT LIVE" : _model.Status;
            // Amber for demo or non-live data, green for live data.
            SourceText.Foreground = new System.Windows.Media.SolidColorBrush(_example || !_model.IsLive ? System.Windows.Media.Color.FromRgb(239, 188, 106) : System.Windows.Media.Color.FromRgb(113, 218, 176));
            TimeText.Text = _model.Remaining; FlagsText.Text = _model.Flags;
            CountText.Text = _model.IsLive ? _model.Rows.Count + " / " + _model.Classes.Count + " Klassen" : "—";
            // The class lists are rebuilt only when the class ids or labels change, or the list is
            // still empty. Rebuilding on every paint would reset the user's selection.
            var signature = string.Join("|", _model.Classes.Select(c => c.Id + ":" + c.Label));
            if (signature != _classSignature || ClassFilter.Items.Count == 0)
            {
                // The selection is read before ItemsSource is replaced. It is kept if that class
                // still exists; otherwise it falls back to -1 ("Alle Klassen").
                var selected = (ClassFilter.SelectedItem as PitwallClass)?.Id ?? -1;
                ClassFilter.ItemsSource = new[] { new PitwallClass(-1, "Alle Klassen") }.Concat(_model.Classes).ToArray();
                ClassFilter.SelectedValue = _model.Classes.Any(c => c.Id == selected) ? selected : -1;
                var eventClass = EventClassFilter.SelectedValue is int item ? item : -1;
                EventClassFilter.ItemsSource = new[] { new PitwallClass(-1, "Alle Klassen") }.Concat(_model.Classes).ToArray();
                EventClassFilter.SelectedValue = _model.Classes.Any(c => c.Id == eventClass) ? eventClass : -1;
                _classSignature = signature;
            }
            var filter = (ClassFilter.SelectedItem as PitwallClass)?.Id ?? -1;
            // Builds the visible rows: class filter, pace over `PaceLaps` laps, the tire label
            // from team data only when that team's driver matches the row and the tire type is one
            // of the five known values, then the layout's class colour.
            var visible = _model.Rows.Where(r => filter == -1 || r.ClassId == filter).Select(r => r with { Pace = PitwallModel.LapText(_model.AverageLap(r.CarIdx, _layout.PaceLaps)) })
                .Select(r => _teamCars.TryGetValue(r.Number, out var team) && team.Driver == r.Driver && team.TireType is "WET" or "DRY" or "SOFT" or "MED" or "HARD"
                    ? r with { TireType = PitwallTires.Label(team.TireType) } : r)
                .Select(r => _layout.ClassColors.TryGetValue(r.ClassId, out var color) ? r with { Color = color } : r).ToArray();
            // Row views are recreated only when the set or order of cars changes. Otherwise they
            // are updated in place, so the grid keeps its items.
            if (!_rows.Select(r => r.Data.CarIdx).SequenceEqual(visible.Select(r => r.CarIdx)))
            {
                _rows.Clear(); foreach (var row in visible) _rows.Add(new PitwallRowView(row));
            }
            else for (var i = 0; i < visible.Length; i++) _rows[i].Update(visible[i]);
            for (var i = 0; i < _rows.Count; i++)
            {
                _rows[i].IsTeamCar = _layout.HighlightTeam && _teamCars.ContainsKey(_rows[i].Data.Number);
                // Marks the first row of each new class block. Row 0 is never marked.
                _rows[i].IsClassStart = i > 0 && _rows[i - 1].Data.ClassId != _rows[i].Data.ClassId;
                _rows[i].IsFlashing = PitwallLineCrossing.Flash(_layout.LineFlash, _teamCars.ContainsKey(_rows[i].Data.Number), _rows[i].Data.LineCrossedUtc, DateTime.UtcNow);
            }
            // Restores the grid selection. Car_Changed ignores this because `_rendering` is set.
            TimingGrid.SelectedItem = _rows.FirstOrDefault(r => r.Data.CarIdx == _focus);
            EmptyText.Visibility = visible.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The event list is refreshed only when the newest event changes.
            if (_lastEvent != _model.Events.FirstOrDefault()) { _lastEvent = _model.Events.FirstOrDefault(); RefreshEvents(); }
            PaintFocus();
        }
        finally { _rendering = false; }
    }
    void Filter_Changed(object sender, SelectionChangedEventArgs e) { if (!_rendering) Paint(force: true); }
    void Car_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes raised by Paint, and selections that are not a row.
        if (_rendering || TimingGrid.SelectedItem is not PitwallRowView row) return;
        CameraStatusText.Text = ""; _focus = row.Data.CarIdx; PaintFocus(); PaintPitstop();
    }
    void MapCar_Clicked(int carIdx)
    {
        if (!IsUnlocked || _closed || _editing || !HasOverviewAccess) return;
        var row = _model.Rows.FirstOrDefault(r => r.CarIdx == carIdx);
        // Clicks on unknown cars, or while the model is not live, do nothing.
        if (row is null || !_model.IsLive) return;
        _focus = carIdx; TrackMap.FocusCar = carIdx; Paint(force: true); PaintPitstop();
        // The camera switch returns a status string, which is shown next to the map.
        CameraStatusText.Text = _example ? "Beispielmodus: keine Kameraansteuerung." : _telemetry.SwitchPitwallCamera(row.CarIdx, row.Number, _sessionIdentity);
    }
    void PaintFocus()
    {
        var row = _model.Rows.FirstOrDefault(r => r.CarIdx == _focus);
        var operationsSelection = (row?.CarIdx ?? -1, row?.Number ?? "", _example);
        // Only race control reports focus changes, and only when the tuple differs. With no row
        // the tuple is (-1, "", demo flag).
        if (_raceControl && _operationsFocus != operationsSelection) { _operationsFocus = operationsSelection; RaceOverviewFocusChanged?.Invoke(operationsSelection.Item1, operationsSelection.Item2, operationsSelection.Item3); }
        FocusTitle.Text = row is null ? "Fahrzeug auswählen" : "#" + row.Number + " · " + (row.Team == "—" ? row.Driver : row.Team);
        // The driver prefix is left out when the team is "—" or equals the driver. Team "X",
        // driver "Y", class "GT3" gives "Y · GT3".
        FocusDriver.Text = row is null ? "—" : (row.Team == "—" || row.Team == row.Driver ? "" : row.Driver + " · ") + row.ClassName;
        // Shown only for cars matched to the team room. Fuel appears only when finite and not
        // negative: 12.345 L, 187.4 km/h and 3 incidents give "Tank 12.35 L  ·  187 km/h  ·  3x".
        PrivateFocusText.Text = row is not null && _teamCars.TryGetValue(row.Number, out var team) ? (team.FuelLitres is { } value && float.IsFinite(value) && value >= 0 ? "Tank " + value.ToString("0.00") + " L  ·  " : "") + team.SpeedKph.ToString("0") + " km/h  ·  " + team.Incidents + "x" : "";
        PrivateFocusText.Visibility = PrivateFocusText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        FocusPosition.Text = row?.ClassPosition ?? "—"; FocusLast.Text = row?.Last ?? "—"; FocusPace.Text = row?.Pace ?? "—"; FocusVisits.Text = row?.PitVisits ?? "—"; FocusPitTime.Text = row?.PitTime ?? "—"; FocusState.Text = row?.Status ?? "—";
        PaintFocusStrategy(row);
        if (!_raceControl) PaintInputs(row);
        PaintRelative(row);
    }
    void ReturnLive_Click(object sender, RoutedEventArgs e)
    {
        if (!IsUnlocked || _closed || _editing || !HasOverviewAccess) return;
        ReplayStatusText.Text = _example ? "Beispielmodus: keine Replay-Ansteuerung." : _telemetry.ReturnPitwallLive(_sessionIdentity);
    }
    void FailClosed(Exception ex)
    {
        // Any tick error stops the whole pitwall instead of leaving it half-updated, then logs the
        // exception.
        Shutdown(); DebugLogger.Log("Pitwall stopped after error: " + ex);
        ErrorText.Text = "Pitwall wurde angehalten. Bitte Control neu starten.";
    }
    public void Shutdown()
    {
        // Video and mobile publishing are stopped before the closed check, so repeated calls still
        // stop them. The rest of the teardown runs only once.
        StopVideo(); StopMobile();
        if (_closed) return;
        // Pending layout changes are written before the timers stop and the tick and render
        // handlers are unsubscribed.
        FlushLayoutSave(_editing); _layoutAutoSaveTimer?.Stop(); _closed = true; IsUnlocked = false; _timer.Stop(); _timer.Tick -= Tick; System.Windows.Media.CompositionTarget.Rendering -= RenderFrame;
        // The high telemetry rate is released only if this view holds the lease.
        if (_highRateLease) { _telemetry.SetPitwallHighRate(false); _highRateLease = false; }
        TeamView.Shutdown();
        UnlockedPanel.Visibility = Visibility.Collapsed;
        // Drops the model data and grid bindings and clears the input chart history, so nothing
        // from the session stays visible.
        _model.Reset(); TimingGrid.ItemsSource = null; EventList.ItemsSource = null; _inputChart.History.Clear();
        AccessPassword.Clear(); UnlockButton.IsEnabled = AccessPassword.IsEnabled = false;
        WorkspacePanel.Visibility = Visibility.Collapsed;
        LockedPanel.Visibility = Visibility.Visible;
    }
    /// <summary>
    /// The planned-room calls are passed straight to TeamView.
    /// </summary>
    public bool ConfirmPlannedRoom() => TeamView.ConfirmPlannedRoom();
    public void StartPlannedDemo() => TeamView.StartPlannedDemo();
    public Task JoinPlannedRoom(System.Text.Json.JsonElement room) => TeamView.JoinPlannedRoom(room);
}
