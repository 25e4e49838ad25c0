/*
 * Synchronises shared race state with a collaborative room, runs the scene designer canvas, and
 * controls a local browser source for OBS. Outgoing state is split into numbered snapshot chunks
 * that share a SnapshotId; receivers buffer chunks per id and apply the whole set only when every
 * index has arrived. Designer edits change the active scene's BroadcastElement objects, then
 * RenderAndHook rebuilds and rewires the canvas visuals, and RenderLiveOutput invalidates the
 * program output. The _updatingEditor and _updatingBroadcastTheme flags mark programmatic control
 * updates, so change handlers do not write those values back into the model.
 */
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Calnevo.Localization;

namespace DalraTor;

public partial class BroadcastWorkspace
{
    private async Task SendRoomStateSnapshotAsync()
    {
        // A zero timeout makes a second call return at once while a send is still running, so
        // overlapping requests are dropped rather than queued.
        if (!await _roomStateSnapshotGate.WaitAsync(0)) return;
        try
        {
            var chunks = RoomSnapshotChunker.Create(_raceContext.SessionIncidents.ToList(), OperatorNameBox.Text.Trim(), ProjectNameBox.Text.Trim(), _state.RaceControlLog.ToList());
            foreach (var chunk in chunks)
                await _room!.SendAsync(chunk);
            var snapshotId = Guid.NewGuid().ToString("N");
            // At most 1000 notes are sent, in groups of 20, so there are never more than 50
            // packets; that is the upper bound the receiver accepts. For example, 45 notes give
            // groups of 20, 20 and 5 with indexes 0 to 2 and a count of 3.
            var groups = _state.DriverNotes.Take(1000).Chunk(20).ToArray();
            // With no notes, one empty packet is still sent so receivers complete a snapshot and
            // can drop notes that no longer exist.
            if (groups.Length == 0) groups = [Array.Empty<DriverNote>()];
            for (var index = 0; index < groups.Length; index++)
                await _room!.SendAsync(new RoomMessage { Type = "driver-notes-snapshot", Text = $"Fahrernotizen synchronisiert · Paket {index + 1}/{groups.Length}", SnapshotId = snapshotId, SnapshotIndex = index, SnapshotCount = groups.Length, DriverNotes = groups[index].ToList() });
        }
        finally { _roomStateSnapshotGate.Release(); }
    }
    private void ReceiveDriverNotesSnapshotChunk(RoomMessage message)
    {
        // Rejects chunks without an id, with a count outside 1 to 50, or with an index outside 0
        // to count minus 1.
        if (string.IsNullOrWhiteSpace(message.SnapshotId) || message.SnapshotCount is < 1 or > 50 || message.SnapshotIndex < 0 || message.SnapshotIndex >= message.SnapshotCount) return;
        // The timestamp is taken when the first chunk of a snapshot arrives and is later used to
        // decide which local notes are older than the snapshot.
        if (!_incomingDriverNoteSnapshots.TryGetValue(message.SnapshotId, out var assembly)) _incomingDriverNoteSnapshots[message.SnapshotId] = assembly = (DateTime.UtcNow, new SortedDictionary<int, List<DriverNote>>());
        // A repeated index overwrites the earlier chunk instead of adding to the count.
        assembly.Items[message.SnapshotIndex] = message.DriverNotes ?? [];
        if (assembly.Items.Count != message.SnapshotCount) return;
        var notes = assembly.Items.OrderBy(pair => pair.Key).SelectMany(pair => pair.Value).ToArray();
        var numbers = notes.Select(note => note.CarNumber).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Local notes missing from the snapshot (car numbers compared case-insensitively) are
        // removed only if they were last updated no later than the first chunk's arrival. A note
        // edited locally while the packets were still arriving is kept.
        foreach (var existing in _state.DriverNotes.Where(note => !numbers.Contains(note.CarNumber) && note.UpdatedAt.ToUniversalTime() <= assembly.Timestamp).ToArray())
            _state.DriverNotes.Remove(existing);
        foreach (var note in notes) _raceContext.ApplyDriverNote(note);
        _incomingDriverNoteSnapshots.Remove(message.SnapshotId);
        // Unfinished snapshots older than one minute are discarded, but only when some snapshot
        // completes.
        foreach (var stale in _incomingDriverNoteSnapshots.Where(pair => DateTime.UtcNow - pair.Value.Timestamp > TimeSpan.FromMinutes(1)).Select(pair => pair.Key).ToArray()) _incomingDriverNoteSnapshots.Remove(stale);
        SaveWorkspace(true);
    }
    private async Task SaveDriverNoteAsync(RaceCarItem car, string value)
    {
        EnsureCollaborativeConnection();
        // The first 10000 characters are taken before filtering, then control characters other
        // than newline, carriage return and tab are dropped, so the stored text can be shorter
        // than 10000.
        var cleaned = new string((value ?? "").Take(10000).Where(character => !char.IsControl(character) || character is '\n' or '\r' or '\t').ToArray());
        var note = _raceContext.GetOrCreateNote(car);
        note.DriverName = car.Driver;
        note.Text = cleaned;
        note.UpdatedAt = DateTime.UtcNow;
        note.UpdatedBy = string.IsNullOrWhiteSpace(OperatorNameBox.Text) ? "Rennleitung" : OperatorNameBox.Text.Trim();
        // A revision of 0 or any negative value becomes 1; otherwise it is increased by one.
        note.Revision = Math.Max(1, note.Revision + 1);
        // The note is saved locally before it is sent, so the local copy persists even if sending
        // fails.
        SaveWorkspace(true);
        await _room!.SendAsync(new RoomMessage { Type = "driver-note", Text = "Fahrernotiz #" + car.Number + " aktualisiert", DriverNote = note });
    }
    private void ReceiveRoomStateSnapshotChunk(RoomMessage message)
    {
        // Incident snapshots accept up to 1000 chunks, unlike the 50-chunk limit for driver notes.
        if (string.IsNullOrWhiteSpace(message.SnapshotId) || message.SnapshotCount is < 1 or > 1000 || message.SnapshotIndex < 0 || message.SnapshotIndex >= message.SnapshotCount) return;
        if (!_incomingSnapshots.TryGetValue(message.SnapshotId, out var assembly))
            _incomingSnapshots[message.SnapshotId] = assembly = new SortedDictionary<int, List<IncidentItem>>();
        assembly[message.SnapshotIndex] = message.IncidentSnapshot ?? [];
        if (assembly.Count != message.SnapshotCount) return;
        // The assembled incidents replace the list on the message that completed the set, so that
        // message's log and project name are what get applied.
        message.IncidentSnapshot = assembly.OrderBy(pair => pair.Key).SelectMany(pair => pair.Value).ToList();
        // Finishing one snapshot clears every other partly assembled incident snapshot, not only
        // stale ones.
        _incomingSnapshots.Remove(message.SnapshotId); foreach (var stale in _incomingSnapshots.Keys.ToArray()) _incomingSnapshots.Remove(stale); ApplyRoomStateSnapshot(message);
    }
    private void ApplyRoomStateSnapshot(RoomMessage message)
    {
        // Incidents are fully replaced rather than merged. Null Participants, Votes or AuditTrail
        // lists become empty lists before the incidents are stored.
        _state.Incidents.Clear();
        foreach (var incident in message.IncidentSnapshot ?? [])
        {
            incident.Participants ??= [];
            incident.Votes ??= [];
            incident.AuditTrail ??= [];
            _state.Incidents.Add(incident);
        }
        _raceContext.ReplaceSessionIncidents(_state.Incidents);
        // A missing log leaves the local log unchanged. A present log replaces it, keeping at most
        // its first 500 entries.
        if (message.RaceControlLogSnapshot != null)
        {
            _state.RaceControlLog.Clear();
            foreach (var entry in message.RaceControlLogSnapshot.Take(500)) _state.RaceControlLog.Add(entry);
        }
        // A blank project name from the room does not overwrite the local one.
        if (!string.IsNullOrWhiteSpace(message.ProjectName)) ProjectNameBox.Text = message.ProjectName;
        RefreshRoomPresentation(); UpdateIncidentCount(); SaveWorkspace(true);
    }
    private void SceneTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SceneTabs.SelectedItem is not BroadcastScene scene) return;
        _state.ActiveScene = scene;
        OverviewSceneText.Text = scene.Name;
        // The flag stops BroadcastThemeBox_SelectionChanged from writing the theme back into the
        // scene and saving when the box is only showing the new scene's theme.
        _updatingBroadcastTheme = true;
        BroadcastThemeBox.SelectedItem = BroadcastThemeCatalog.Get(scene.ThemeId);
        _updatingBroadcastTheme = false;
        // Selection is cleared because RenderAndHook below replaces every canvas visual.
        _selectedElement = null; _selectedVisual = null;
        RefreshTowerEditor();
        RenderAndHook();
    }
    private void RenderDesigner()
    {
        DesignerCanvas.Children.Clear();
        if (_state.ActiveScene == null) return;
        var theme = BroadcastThemeCatalog.Get(_state.ActiveScene.ThemeId);
        foreach (var element in _state.ActiveScene.Elements)
        {
            // Every element is drawn in editable mode with the latest race snapshot, track map and
            // selected car.
            DesignerCanvas.Children.Add(CreateElementVisual(element, true, theme, _lastRaceSnapshot, _activeTrackMap, _raceContext.SelectedCar));
        }
    }
    /// <summary>
    /// Without a theme, the first entry of BroadcastThemeCatalog.All is used.
    /// </summary>
    internal static FrameworkElement CreateElementVisual(BroadcastElement element, bool editable, BroadcastTheme? theme = null, RaceControlSnapshot? snapshot = null, RaceTrackMap? map = null, RaceCarItem? selectedCar = null) => BroadcastPresentation.Create(element, theme ?? BroadcastThemeCatalog.All[0], snapshot, map, selectedCar, editable);
    private void BroadcastThemeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingBroadcastTheme || _state.ActiveScene == null || BroadcastThemeBox.SelectedItem is not BroadcastTheme theme) return;
        _state.ActiveScene.ThemeId = theme.Id;
        RefreshTowerEditor(); RenderAndHook(); RenderLiveOutput(_state.ActiveScene); SaveWorkspace(true);
    }
    private void HookVisual(FrameworkElement visual)
    {
        visual.MouseLeftButtonDown += Element_MouseLeftButtonDown;
        visual.MouseMove += Element_MouseMove;
        visual.MouseLeftButtonUp += Element_MouseLeftButtonUp;
    }
    private void RenderAndHook()
    {
        // RenderDesigner creates new visuals each time, so drag and resize handlers must be
        // attached again after every render.
        RenderDesigner();
        foreach (FrameworkElement child in DesignerCanvas.Children) HookVisual(child);
    }
    private void Element_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement visual || visual.Tag is not BroadcastElement element) return;
        SelectElement(element, visual);
        // The start point and the element's starting geometry are recorded so each move is
        // computed from the offset since mouse down, not from the previous move.
        _dragStart = e.GetPosition(DesignerCanvas);
        _startX = element.X; _startY = element.Y; _startW = element.Width; _startH = element.Height;
        // A press that starts on a part tagged "resize" resizes; any other press drags. Capturing
        // the mouse keeps moves and the release arriving after the pointer leaves the visual.
        _resizing = e.OriginalSource is FrameworkElement source && Equals(source.Tag, "resize");
        _dragging = !_resizing; visual.CaptureMouse(); e.Handled = true;
    }
    private void Element_MouseMove(object sender, MouseEventArgs e)
    {
        if (sender is not FrameworkElement visual || _selectedElement == null || !(_dragging || _resizing) || e.LeftButton != MouseButtonState.Pressed) return;
        var point = e.GetPosition(DesignerCanvas);
        var dx = point.X - _dragStart.X; var dy = point.Y - _dragStart.Y;
        if (_resizing)
        {
            // Width and height are capped so the element ends inside the 960 by 540 canvas, and
            // never go below zero.
            _selectedElement.Width = Math.Max(0, Math.Min(960 - _selectedElement.X, _startW + dx));
            _selectedElement.Height = Math.Max(0, Math.Min(540 - _selectedElement.Y, _startH + dy));
            visual.Width = _selectedElement.Width; visual.Height = _selectedElement.Height;
        }
        else
        {
            // Dragging keeps the whole visual on the 960 by 540 canvas. With a start X of 900, a
            // move of 50 and a width of 100, X becomes 860.
            _selectedElement.X = Math.Clamp(_startX + dx, 0, 960 - visual.Width);
            _selectedElement.Y = Math.Clamp(_startY + dy, 0, 540 - visual.Height);
            Canvas.SetLeft(visual, _selectedElement.X); Canvas.SetTop(visual, _selectedElement.Y);
        }
    }
    private void Element_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // The live output and tower editor are refreshed once on release, not on every move.
        if (sender is FrameworkElement visual) visual.ReleaseMouseCapture();
        _dragging = _resizing = false;
        RenderLiveOutput(_state.ActiveScene);
        RefreshTowerEditor();
        QueueWidgetSave();
    }
    private void SelectElement(BroadcastElement element, FrameworkElement visual)
    {
        // The flag keeps the box and toggle change handlers from writing these values back into
        // the element while the editor is being filled.
        _selectedElement = element; _selectedVisual = visual; _updatingEditor = true;
        ElementTitleBox.Text = element.Title; ElementSubtitleBox.Text = element.Subtitle; ElementAccentBox.Text = element.Accent;
        ElementVisibleToggle.IsChecked = element.Visible;
        _updatingEditor = false;
        RefreshTowerEditor();
    }
    private void ElementVisibleToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_updatingEditor || _selectedElement == null) return;
        _selectedElement.Visible = ElementVisibleToggle.IsChecked == true;
        RenderAndHook();
        RenderLiveOutput(_state.ActiveScene);
    }
    private void BrowseBroadcastImage_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedElement == null) return;
        // Timing tower, starting grid and results elements choose their logo through the tower
        // settings instead of this dialog.
        if (_selectedElement.Kind is "Timing Tower" or "Starting Grid" or "Results")
        {
            SelectTowerLogo();
            return;
        }
        var dialog = new OpenFileDialog { Title = "Bild oder Logo auswählen", Filter = "Bilder|*.png;*.jpg;*.jpeg;*.webp;*.bmp|Alle Dateien|*.*" };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        // Image elements keep their file path in Subtitle; other kinds store it as the Appearance
        // logo path, creating Appearance if it is null.
        if (_selectedElement.Kind == "Image")
        {
            _selectedElement.Subtitle = dialog.FileName;
            ElementSubtitleBox.Text = dialog.FileName;
        }
        else (_selectedElement.Appearance ??= new()).LogoPath = dialog.FileName;
        RenderAndHook();
        RenderLiveOutput(_state.ActiveScene);
        SaveWorkspace(true);
        RefreshTowerEditor();
    }
    private void AddElement_Click(object sender, RoutedEventArgs e)
    {
        if (_state.ActiveScene == null || sender is not Button button) return;
        // A button without a Tag adds a Text element, and kinds missing from the names table get
        // their own name in upper case as the title.
        var kind = button.Tag?.ToString() ?? "Text";
        var names = new Dictionary<string, string> { ["Timing Tower"] = "ZEITNAHME-TURM", ["Starting Grid"] = "STARTAUFSTELLUNG", ["Results"] = "ERGEBNISSE", ["Driver Card"] = "FAHRERKARTE", ["Battle Box"] = "KAMPFGRUPPE", ["Track Map"] = "STRECKENKARTE", ["Race Info"] = "RENNINFORMATION", ["Session Header"] = "SESSION", ["Fastest Lap"] = "SCHNELLSTE RUNDE", ["Lap Counter"] = "RUNDE", ["Flag"] = "RACE CONTROL", ["Replay Bug"] = "REPLAY", ["Ticker"] = "LIVE", ["Image"] = "BILD / LOGO", ["Text"] = "TEXT" };
        // New elements are staggered by the current element count. With 5 elements, X is 330 plus
        // 1 times 25, which is 355, and Y is 190 plus 2 times 28, which is 246.
        var element = new BroadcastElement { Kind = kind, Title = names.GetValueOrDefault(kind, kind.ToUpperInvariant()), Subtitle = kind == "Image" ? "Dateien direkt einfügen folgt als Nächstes" : "LIVE-DATEN", X = 330 + _state.ActiveScene.Elements.Count % 4 * 25, Y = 190 + _state.ActiveScene.Elements.Count % 3 * 28 };
        // List-style elements are placed at the left edge with a tall 230 by 410 size.
        if (kind is "Timing Tower" or "Starting Grid" or "Results") { element.Width = 230; element.Height = 410; element.X = 20; element.Y = 35; }
        if (kind == "Race Control") { element.Title = "RACE CONTROL"; element.Subtitle = ""; element.Width = 380; element.Height = 50; element.X = 340; element.Y = 35; }
        _state.ActiveScene.Elements.Add(element); RenderAndHook(); RenderLiveOutput(_state.ActiveScene);
    }
    private void ElementSettings_Changed(object sender, TextChangedEventArgs e)
    {
        if (_updatingEditor || _selectedElement == null) return;
        _selectedElement.Title = ElementTitleBox.Text; _selectedElement.Subtitle = ElementSubtitleBox.Text;
        // Title and subtitle are always copied. The accent is kept only if the text parses as a
        // colour, so a partly typed value leaves the previous accent in place.
        try { _ = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(ElementAccentBox.Text); _selectedElement.Accent = ElementAccentBox.Text; } catch { }
        RenderAndHook();
        RenderLiveOutput(_state.ActiveScene);
    }
    private void DuplicateElement_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedElement == null || _state.ActiveScene == null) return;
        var duplicate = new BroadcastElement { Kind = _selectedElement.Kind, Title = _selectedElement.Title, Subtitle = _selectedElement.Subtitle, Accent = _selectedElement.Accent, Visible = _selectedElement.Visible, X = _selectedElement.X + 20, Y = _selectedElement.Y + 20, Width = _selectedElement.Width, Height = _selectedElement.Height };
        // Tower and appearance settings are deep-copied through a JSON round trip so edits to the
        // duplicate do not change the original; a null source becomes a new default object.
        duplicate.Tower = JsonSerializer.Deserialize<TimingTowerSettings>(JsonSerializer.Serialize(_selectedElement.Tower)) ?? new TimingTowerSettings();
        duplicate.Appearance = JsonSerializer.Deserialize<BroadcastWidgetSettings>(JsonSerializer.Serialize(_selectedElement.Appearance)) ?? new BroadcastWidgetSettings();
        _state.ActiveScene.Elements.Add(duplicate); RenderAndHook(); RenderLiveOutput(_state.ActiveScene);
    }
    private void DeleteElement_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedElement == null || _state.ActiveScene == null) return;
        // Selection is cleared so later editor changes cannot write to the removed element.
        _state.ActiveScene.Elements.Remove(_selectedElement); _selectedElement = null; RenderAndHook(); RenderLiveOutput(_state.ActiveScene);
    }
    private void OutputButton_Click(object sender, RoutedEventArgs e)
    {
        if (_browserSourceServer == null)
        {
            // If nothing is live yet, the active scene becomes live so the server has something to
            // show.
            if (_liveBroadcastScene == null && _state.ActiveScene != null) SetLiveBroadcastScene(_state.ActiveScene);
            try
            {
                // The server reads _latestBroadcastFrame through the delegate at request time, so
                // it serves whatever frame is newest then.
                _browserSourceServer = new BroadcastBrowserSourceServer(() => _latestBroadcastFrame);
                _browserSourceServer.Start(47841);
                BrowserSourceUrlText.Text = _browserSourceServer.Url;
                BrowserSourceStateText.Text = "● QUELLE LÄUFT";
                BrowserSourceStateText.Foreground = (System.Windows.Media.Brush)FindResource("Good");
                UpdateBrowserSourceControls(true);
                RefreshBroadcastScreen();
                RenderLiveOutput();
                AddActivity("OBS-Browser-Quelle gestartet: " + _browserSourceServer.Url);
            }
            catch (Exception ex)
            {
                // After a failed start the server is disposed and set to null, so the next click
                // tries to start again.
                _browserSourceServer?.Dispose();
                _browserSourceServer = null;
                MessageBox.Show(ModuleLanguage.Text(ex.Message), ModuleLanguage.Text("Browser-Quelle konnte nicht gestartet werden"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        else
        {
            // Clicking while the server runs stops it and resets the shown URL to the default
            // address on port 47841.
            _browserSourceServer.Dispose();
            _browserSourceServer = null;
            UpdateBrowserSourceControls(false);
            BrowserSourceUrlText.Text = "http://127.0.0.1:47841/";
            BrowserSourceStateText.Text = "● QUELLE AUS";
            BrowserSourceStateText.Foreground = (System.Windows.Media.Brush)FindResource("Muted");
            AddActivity("OBS-Browser-Quelle gestoppt");
        }
    }
    private void UpdateBrowserSourceControls(bool running)
    {
        // When stopped, the button goes back to the implicit Button style found under
        // typeof(Button).
        BrowserSourceButton.Style = (Style)FindResource(running ? "RedButton" : typeof(Button));
        BrowserSourceButton.Content = running ? "● LÄUFT · STOPPEN" : "BROWSER-QUELLE STARTEN";
    }
    private void TakeScene_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button) TakeSceneByName(button.Tag?.ToString());
    }
    private void TakeCurrentScene_Click(object sender, RoutedEventArgs e)
    {
        if (_state.ActiveScene != null) TakeSceneByName(_state.ActiveScene.Name);
    }
    private void TakeSceneByName(string? name)
    {
        // Scenes are matched by exact name, and the first match wins if names repeat.
        var scene = _state.Scenes.FirstOrDefault(s => s.Name == name);
        if (scene == null) return;
        _state.ActiveScene = scene;
        // Changing the tab selection raises SceneTabs_SelectionChanged, which rebuilds the
        // designer for this scene.
        SceneTabs.SelectedItem = scene;
        SetLiveBroadcastScene(scene);
        RenderLiveOutput();
        AddActivity("LIVE geschaltet: " + scene.Name);
    }
    private void SetLiveBroadcastScene(BroadcastScene scene)
    {
        // Only a scene whose Id matches is flagged live; all others are cleared.
        foreach (var item in _state.Scenes) item.IsLive = item.Id == scene.Id;
        _liveBroadcastScene = scene;
        _state.LiveBroadcastSceneId = scene.Id;
        SaveWorkspace(true);
    }
    private void RenderLiveOutput(BroadcastScene? changedScene = null)
    {
        // Nothing happens while the browser source is stopped or no scene is live.
        if (_browserSourceServer == null || _liveBroadcastScene == null) return;
        // An edit to a scene that is not live does not touch the output; a null argument always
        // invalidates it.
        if (changedScene != null && changedScene.Id != _liveBroadcastScene.Id) return;
        // No frame is drawn here; the cached output visual is dropped and the dirty flag is set.
        _broadcastOutputVisual = null;
        _broadcastOutputDirty = true;
    }
    private void ProgramScreenBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ProgramScreenBox.SelectedItem is not BroadcastScreenSource source) return;
        _selectedBroadcastScreen = source;
        // The device name is stored so the chosen screen is saved with the workspace.
        _state.BroadcastScreenDeviceName = source.DeviceName;
        RefreshBroadcastScreen();
        SaveWorkspace(true);
    }
    private void BroadcastOutputMode_Click(object sender, RoutedEventArgs e)
    {
        // The two toggles act as a pair: the complete-output toggle includes the screen image, and
        // any other sender selects overlay-only output.
        var includeScreen = sender == CompleteOutputToggle;
        CompleteOutputToggle.IsChecked = includeScreen;
        OverlayOnlyOutputToggle.IsChecked = !includeScreen;
        _state.BroadcastOutputIncludesScreen = includeScreen;
        RenderLiveOutput();
        SaveWorkspace(true);
        AddActivity(includeScreen ? "OBS-Ausgabe: komplettes Bild" : "OBS-Ausgabe: nur Overlay mit Transparenz");
    }
    /// <summary>
    /// If the server is not running, the default local address is copied.
    /// </summary>
    private void CopyBrowserSourceUrl_Click(object sender, RoutedEventArgs e) { Clipboard.SetText(_browserSourceServer?.Url ?? "http://127.0.0.1:47841/"); AddActivity("OBS-Browser-URL kopiert"); }
}
