/*
 * Builds the map appearance editor and the camera control widget, and keeps the camera controls in
 * step with live telemetry. The editor's controls write each change straight into `_layout`. Class
 * colour edits from typing, Enter, presets and reset all pass through `ApplyClassColor` or
 * `PersistLayout`. The camera selector and buttons call `SendCameraCommand`, which forwards to the
 * telemetry manager or, for race control, to the `RaceReturnLive` delegate. `PaintCameraControls`
 * is throttled and refreshes the selector from captured cameras and the current frame. While it
 * runs, `_paintingCamera` stops the selector's change handler from sending those programmatic
 * selections back as commands.
 */
namespace BridaLor.Views;

using System.Linq;
using BridaLor.Pitwall;

public partial class PitwallModuleView : System.Windows.Controls.UserControl {
    /// <summary>
    /// Maps car class id to the hex text box for that class. It is refilled on every editor build,
    /// the reset button looks boxes up here, and an empty map after the build triggers the "classes
    /// appear after connecting" hint.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<int, System.Windows.Controls.TextBox> _classColorInputs = new();
    /// <summary>
    /// Assigned here only when the view is not in race-control mode, because the team marker
    /// section is built only in that case.
    /// </summary>
    private System.Windows.Controls.ComboBox _teamShapeChoice;
    private readonly System.Windows.Controls.ComboBox _cameraSelector;
    private readonly System.Windows.Controls.TextBlock _cameraNow;
    private readonly System.Windows.Controls.TextBlock _cameraCommandStatus;
    /// <summary>
    /// True only while `PaintCameraControls` writes `ItemsSource` and `SelectedItem`; the
    /// selector's `SelectionChanged` handler checks it so those programmatic changes do not send
    /// camera commands.
    /// </summary>
    private bool _paintingCamera;
    /// <summary>
    /// UTC time of the last camera repaint that passed the 250 ms throttle; its default value lets
    /// the first call through.
    /// </summary>
    private System.DateTime _lastCameraPaint;
    private readonly System.Collections.Generic.Dictionary<string, (System.Windows.Controls.Button Minus, System.Windows.Controls.Button Plus, System.Windows.Controls.TextBlock Text)> _adjustmentRows;
    private readonly System.Windows.Controls.TextBlock _adjustmentStatus;
    private string _adjustmentId;
    private string _adjustmentTarget;
    private string _adjustmentControl;
    private string _adjustmentSelection;
    private string _adjustmentError = "";
    private System.DateTime _adjustmentSent;
    private float? _adjustmentBefore;
    private bool _adjustmentSending;
    private System.Action<System.Diagnostics.ProcessStartInfo> _launchGuide;
    private readonly BridaLor.Pitwall.PitwallInputChart _inputChart;
    private readonly System.Windows.Controls.Slider _inputDelay;
    private readonly System.Windows.Controls.TextBlock _inputDelayText;
    private readonly System.Windows.Controls.ComboBox _inputWindow;
    private readonly System.Windows.Controls.TextBlock _inputTitle;
    private readonly System.Windows.Controls.TextBlock _inputStatus;
    private readonly System.Windows.Controls.TextBlock _absLamp;
    private readonly System.Windows.Controls.TextBlock _tcLamp;
    /// <summary>
    /// Layout settings that the editor controls write into directly on each change; the map label,
    /// shape and checkbox handlers do not persist by themselves here.
    /// </summary>
    private BridaLor.Pitwall.PitwallLayoutSettings _layout;
    private BridaLor.Pitwall.PitwallLayoutSettings _layoutBeforeEdit;
    private readonly string _layoutPath;
    private bool _editing;
    private bool _applyingLayout;
    private bool _mapExpanded;
    private bool _layoutDirty;
    private double? _editorX;
    private double? _editorY;
    private readonly System.Net.Http.HttpClient _mobileHttp;
    private BridaLor.Pitwall.PitwallMobileKeys _mobileKeys;
    private System.DateTime _mobileLast;
    private bool _mobileBusy;
    private readonly System.Collections.Generic.Dictionary<string, System.Windows.Controls.TextBlock> _pitActual;
    private System.Windows.Controls.Grid _pitReadbackGrid;
    private readonly System.Windows.Controls.TextBlock _pitReadbackUnavailable;
    private string _dragWidget;
    private BridaLor.Pitwall.PitwallWidgetPlacement _dragStart;
    private string _dragMode;
    private System.Windows.Controls.ComboBox _positionChoice;
    private readonly System.Collections.Generic.Dictionary<string, System.Windows.Controls.TextBox> _positionInputs;
    private System.Windows.Controls.TextBlock _positionMessage;
    private readonly BridaLor.Pitwall.PitwallRelative _relative;
    private readonly System.Windows.Controls.TextBlock _relativeHeader;
    private readonly (System.Windows.Controls.Border border, System.Windows.Controls.TextBlock number, System.Windows.Controls.TextBlock name, System.Windows.Controls.TextBlock gap)[] _relativeRows;
    private readonly System.Windows.Controls.TextBlock[] _relativeClasses;
    private System.Windows.Controls.Button _sendRemotePit;
    private System.Windows.Controls.TextBlock _remotePitStatus;
    private string _remotePitId;
    private string _remotePitTarget;
    private System.DateTime _remotePitSent;
    private bool _remotePitBusy;
    private readonly System.Windows.Controls.TextBox _remoteFuel;
    private System.Windows.Controls.Expander _remotePitExpander;
    private readonly System.Windows.Controls.ComboBox _remoteTires;
    private string _remoteSelection;
    private readonly System.Windows.Controls.ComboBox _remoteRepair;
    private readonly BridaLor.Pitwall.PitwallServiceHistory _serviceHistory;
    private readonly System.Windows.Controls.TextBlock _fuelCalculation;
    private BridaLor.Vision.Telemetry.VisionSessionSnapshot _strategySession;
    private BridaLor.Vision.Telemetry.VisionTelemetryFrame _strategyFrame;
    private readonly System.Collections.Generic.Dictionary<string, System.Windows.FrameworkElement> _focusFields;
    private readonly System.Collections.Generic.Dictionary<string, System.Windows.Controls.TextBox> _pitInputs;
    private System.Windows.Controls.TextBlock _tireAge;
    private System.Windows.Controls.TextBlock _focusBest;
    private System.Windows.Controls.TextBlock _focusLaps;
    private System.Windows.Controls.TextBlock _paceLabel;
    private System.Windows.Controls.TextBlock _focusFuel;
    private System.Windows.Controls.TextBlock _focusSpeed;
    private System.Windows.Controls.TextBlock _focusIncidents;
    private bool _hasSharedFocus;
    private System.Windows.Controls.Expander _pitCalculatorExpander;
    private BridaLor.Pitwall.TeamPitSettings _focusPitSettings;
    private readonly System.Collections.Generic.List<System.Windows.Controls.StackPanel> _focusGroups;
    private System.Windows.Controls.TextBlock _focusTc;
    private System.Windows.Controls.TextBlock _focusAbs;
    private System.Windows.Controls.TextBlock _focusBb;
    private BridaLor.Pitwall.TeamCarControls _focusControls;
    private System.Windows.Controls.TextBlock _pitDriver;
    private System.Windows.Controls.TextBlock _pitTimes;
    private System.Windows.Controls.TextBlock _pitTraffic;
    private System.Windows.Controls.TextBlock _pitReference;
    private System.Windows.Controls.ComboBox _paceChoice;
    private System.Windows.Controls.CheckBox _pitTires;
    private System.Windows.Controls.CheckBox _pitParallel;
    private System.Windows.Controls.Button _confirmTires;
    private string _pitPlanKey;
    private bool _loadingStrategy;
    private System.Windows.FrameworkElement _video;
    private readonly System.Windows.Controls.Grid _videoHost;
    private readonly System.Windows.Controls.Canvas _widgetCanvas;
    private readonly System.Collections.Generic.Dictionary<string, System.Windows.Controls.Grid> _widgetHosts;
    private readonly System.Collections.Generic.Dictionary<string, System.Windows.FrameworkElement> _widgetCards;
    private readonly System.Collections.Generic.Dictionary<string, System.Windows.Controls.TextBlock> _weatherValues;
    private System.DateTime _lastWeatherPaint;
    private bool _weatherWasAvailable;
    private readonly System.Collections.Generic.Dictionary<string, string> WidgetNames;
    private readonly BridaLor.Telemetry.TelemetryManager _telemetry;
    /// <summary>
    /// In race-control mode the team marker options are left out of the editor and "Live" goes
    /// through `RaceReturnLive`.
    /// </summary>
    private readonly bool _raceControl;
    private readonly System.Func<System.Windows.FrameworkElement> _operationsFactory;
    private (int, string, bool) _operationsFocus;
    private bool _highRateLease;
    private readonly BridaLor.Pitwall.PitwallModel _model;
    private readonly System.Collections.ObjectModel.ObservableCollection<BridaLor.Pitwall.PitwallRowView> _rows;
    private System.TimeSpan _lastRender;
    private System.DateTime _rateStart;
    private System.DateTime _lastSourceStamp;
    private int _sourceFrames;
    private BridaLor.Pitwall.PitwallEvent _lastEvent;
    private bool _checking;
    private bool _closed;
    /// <summary>
    /// In example mode the camera list is empty, the selector is disabled and commands only report
    /// a notice.
    /// </summary>
    private bool _example;
    private bool _rendering;
    private int _focus;
    private int _paintedRevision;
    private string _classSignature;
    private System.DateTime _exampleStart;
    /// <summary>
    /// Passed with every live or camera command so telemetry can address the current session.
    /// </summary>
    private string _sessionIdentity;
    private System.Collections.Generic.IReadOnlyDictionary<string, BridaLor.Pitwall.TeamCarData> _teamCars;

    private void BuildMapAppearanceEditor(System.Windows.Controls.Panel parent) {
        var stack = new System.Windows.Controls.StackPanel();
        // Cleared before rebuilding so text boxes from an earlier build are dropped and the count
        // check at the end only sees classes built now.
        _classColorInputs.Clear();
        stack.Children.Add(new Calnevo.Localization.LocalTextBlock { Text = "Trackmap-Beschriftung", Margin = new System.Windows.Thickness(0, 8, 0, 5) });
        // `SelectedValuePath` is `Id`, so `SelectedValue` holds "Number", "Team" or "Driver" and
        // the initial selection matches the stored `MapLabel`.
        var label = new Calnevo.Localization.LocalComboBox { DisplayMemberPath = "Label", SelectedValuePath = "Id", Height = 32, ItemsSource = new PitwallChoice[] { new("Number", "Fahrzeugnummer"), new("Team", "Teamname"), new("Driver", "Namenskürzel") }, SelectedValue = _layout.MapLabel };
        // With no selection `SelectedValue` is null, so the label falls back to "Number".
        label.SelectionChanged += (_, _) => _layout.MapLabel = label.SelectedValue as string ?? "Number";
        stack.Children.Add(label);
        stack.Children.Add(new Calnevo.Localization.LocalTextBlock { Text = "Klick auf ein Fahrzeug wechselt Fokus und Kamera. Weißer Querstrich: Start/Ziel. Goldene Nebenlinie mit PIT: gesamte Boxengasse, sofern Kartendaten vorhanden.", FontSize = 11, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 6, 0, 6) });
        var learn = new Calnevo.Localization.LocalCheckBox { Content = "Fehlende Streckenkarte automatisch aufzeichnen", IsChecked = _layout.AutoLearnTrack, Margin = new System.Windows.Thickness(0, 6, 0, 6) };
        // `IsChecked == true` maps a null three-state value to false before storing it.
        learn.Click += (_, _) => _layout.AutoLearnTrack = learn.IsChecked == true;
        stack.Children.Add(learn);
        var turns = new Calnevo.Localization.LocalCheckBox { Content = "Kurvennummern anzeigen (≈ automatisch ermittelt)", IsChecked = _layout.ShowTurnNumbers, Margin = new System.Windows.Thickness(0, 6, 0, 6) };
        turns.Click += (_, _) => _layout.ShowTurnNumbers = turns.IsChecked == true;
        stack.Children.Add(turns);
        stack.Children.Add(new Calnevo.Localization.LocalTextBlock { Text = "≈ Kurvennummern werden aus dem Kartenverlauf ermittelt; sie können von der offiziellen Streckennummerierung abweichen.", FontSize = 10, TextWrapping = System.Windows.TextWrapping.Wrap, Foreground = System.Windows.Media.Brushes.Silver });
        // Team marker shape, crown and size are offered only outside race-control mode.
        if (!_raceControl) {
            stack.Children.Add(new Calnevo.Localization.LocalTextBlock { Text = "Eigene Teamfahrzeuge · Trackmap", Margin = new System.Windows.Thickness(0, 8, 0, 5) });
            var shape = new Calnevo.Localization.LocalComboBox { DisplayMemberPath = "Label", SelectedValuePath = "Id", Height = 32, ItemsSource = new PitwallChoice[] { new("Circle", "Kreis"), new("Square", "Quadrat"), new("Diamond", "Raute") }, SelectedValue = _layout.TeamMarkerShape };
            _teamShapeChoice = shape;
            // A null selection falls back to "Circle".
            shape.SelectionChanged += (_, _) => _layout.TeamMarkerShape = shape.SelectedValue as string ?? "Circle";
            stack.Children.Add(shape);
            var crown = new Calnevo.Localization.LocalCheckBox { Content = "Krone über Teamfahrzeugen", IsChecked = _layout.TeamMarkerCrown, Foreground = Foreground, Margin = new System.Windows.Thickness(0, 8, 0, 8) };
            crown.Click += (_, _) => _layout.TeamMarkerCrown = crown.IsChecked == true;
            stack.Children.Add(crown);
            var sizeLabel = new Calnevo.Localization.LocalTextBlock { Text = "Team-Marker: " + (_layout.TeamMarkerScale * 100).ToString("0") + " %" };
            stack.Children.Add(sizeLabel);
            // Snapping to 0.1 steps between 1 and 2 limits the scale to 100–200 %; for example,
            // 1.3 is shown as "130 %".
            var size = new System.Windows.Controls.Slider { Minimum = 1, Maximum = 2, TickFrequency = .1, IsSnapToTickEnabled = true, Value = _layout.TeamMarkerScale, Margin = new System.Windows.Thickness(0, 5, 0, 10) };
            // Stores the new scale and rewrites the label together, so the text never lags the
            // slider.
            size.ValueChanged += (_, e) => { _layout.TeamMarkerScale = e.NewValue; sizeLabel.Text = "Team-Marker: " + (e.NewValue * 100).ToString("0") + " %"; };
            stack.Children.Add(size);
        }
        stack.Children.Add(new Calnevo.Localization.LocalTextBlock { Text = "KLASSENFARBEN · Karte und Timing", Margin = new System.Windows.Thickness(0, 10, 0, 5) });
        // One row per car class among drivers who are neither pace car nor spectator; for example,
        // three drivers in class 10 and two in class 20 give two rows, each taking its name and
        // colour from the first driver of the group.
        foreach (var group in _strategySession.Drivers.Values.Where(d => !d.IsPaceCar && !d.IsSpectator).GroupBy(d => d.CarClassId)) {
            // Masking keeps the low 24 bits as RGB, so 0xFFFFAA00 becomes "#FFAA00"; this is the
            // colour the reset button restores.
            var first = group.First(); var id = group.Key; var original = "#" + (first.CarClassColor & 0xffffff).ToString("X6");
            stack.Children.Add(new Calnevo.Localization.LocalTextBlock { Text = first.CarClassName, FontSize = 12, Margin = new System.Windows.Thickness(0, 5, 0, 4) });
            var row = new System.Windows.Controls.DockPanel { LastChildFill = true, Margin = new System.Windows.Thickness(0, 0, 0, 5) };
            // A stored class override wins, otherwise the session's own class colour is used.
            string initialColor = _layout.ClassColors.GetValueOrDefault(id) ?? original;
            var pick = new Calnevo.Localization.LocalButton { Content = "Farbe …", Width = 76, Padding = new System.Windows.Thickness(5), Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(initialColor)! };
            // Re-reads the stored override on each call so the button reflects the current state
            // after an apply or reset, not the colour at build time.
            void PaintPick() { string c = _layout.ClassColors.GetValueOrDefault(id) ?? original; pick.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(c)!; }
            PaintPick();
            // `MaxLength` 7 fits "#" plus six hex digits, matching the tooltip format.
            var input = new System.Windows.Controls.TextBox {
                Text = initialColor, MaxLength = 7, Background = System.Windows.Media.Brushes.Transparent, Foreground = Foreground, Padding = new System.Windows.Thickness(6), BorderBrush = System.Windows.Media.Brushes.Gray,
                ToolTip = "#RRGGBB, z. B. #FF3333"
            };
            _classColorInputs[id] = input;
            // Applying on focus loss and on Enter both route through `ApplyClassColor`, with the
            // original colour and the repaint callback passed along.
            input.LostKeyboardFocus += (_, _) => ApplyClassColor(id, original, input, PaintPick);
            input.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) ApplyClassColor(id, original, input, PaintPick); };
            // The preset menu is rebuilt on every click and anchored to the clicked button.
            pick.Click += (sender, _) => {
                var menu = new System.Windows.Controls.ContextMenu();
                foreach (var colour in new[] { "#FF3333", "#F4C542", "#38D996", "#4FC3F7", "#B388FF", "#FF8A3D", "#E6EAF2", "#8B949E" }) {
                    var item = new System.Windows.Controls.MenuItem { Header = colour, Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(colour)!, Foreground = System.Windows.Media.Brushes.Black };
                    var chosen = colour;
                    // A preset writes its text into the box first and then applies it through the
                    // same path as typed input, so box, button and layout stay consistent.
                    item.Click += (_, _) => { input.Text = chosen; ApplyClassColor(id, original, input, PaintPick); };
                    menu.Items.Add(item);
                }
                var custom = new System.Windows.Controls.MenuItem { Header = "Benutzerdefiniert …" };
                // "Custom" only focuses the box and selects its text for typing; the colour is
                // applied on Enter or focus loss.
                custom.Click += (_, _) => { input.Focus(); input.SelectAll(); };
                menu.Items.Add(custom);
                menu.PlacementTarget = (System.Windows.UIElement)sender; menu.IsOpen = true;
            };
            var reset = new Calnevo.Localization.LocalButton { Content = "↺", Width = 30, Padding = new System.Windows.Thickness(4), ToolTip = "iRacing-Klassenfarbe wiederherstellen" };
            // Removing the override makes the lookup yield the original colour. The box text is
            // changed only when it differs, then the button is repainted and the layout persisted.
            reset.Click += (_, _) => { _layout.ClassColors.Remove(id); _classColorInputs.TryGetValue(id, out var target); var revert = _layout.ClassColors.GetValueOrDefault(id) ?? original; if (target != null && target.Text != revert) target.Text = revert; PaintPick(); PersistLayout(); };
            // The pick button docks left and reset docks right; the text box is added last, so
            // `LastChildFill` stretches it over the remaining width.
            System.Windows.Controls.DockPanel.SetDock(pick, System.Windows.Controls.Dock.Left);
            System.Windows.Controls.DockPanel.SetDock(reset, System.Windows.Controls.Dock.Right);
            row.Children.Add(pick); row.Children.Add(reset); row.Children.Add(input);
            stack.Children.Add(row);
        }
        // Shown when no class rows were built, for example before any session drivers are known.
        if (_classColorInputs.Count == 0) stack.Children.Add(new Calnevo.Localization.LocalTextBlock { Text = "Klassen erscheinen nach dem Verbinden mit einer Sitzung. Dann Bearbeiten erneut öffnen.", TextWrapping = System.Windows.TextWrapping.Wrap, FontSize = 11 });
        // The header drops "Team-Marker" in race-control mode because that section is not built
        // there.
        parent.Children.Add(new Calnevo.Localization.LocalExpander { Header = _raceControl ? "Trackmap: Farben" : "Trackmap: Farben & Team-Marker", Content = stack, Foreground = Foreground, Margin = new System.Windows.Thickness(0, 8, 0, 8) });
    }

    private System.Windows.FrameworkElement CreateCameraWidget() {
        var stack = new System.Windows.Controls.StackPanel();
        stack.Children.Add(new Calnevo.Localization.LocalTextBlock { Text = "KAMERASTEUERUNG", FontSize = 11, Foreground = System.Windows.Media.Brushes.Silver });
        // `_cameraNow` and `_cameraSelector` are prebuilt fields that `PaintCameraControls` keeps
        // updating after they are placed here.
        stack.Children.Add(_cameraNow);
        stack.Children.Add(_cameraSelector);
        // Sends a "Camera" command with the chosen group and camera only for user selections while
        // unlocked; repaint-driven selections are skipped via `_paintingCamera`.
        _cameraSelector.SelectionChanged += (_, _) => { if (!_paintingCamera && IsUnlocked && _cameraSelector.SelectedItem is BridaLor.Pitwall.PitwallCameraChoice c) SendCameraCommand("Camera", c.Group, c.Camera); };
        var buttons = new System.Windows.Controls.WrapPanel();
        stack.Children.Add(buttons);
        void Button(string label, string action, string tip) {
            // "Live", "Pause" and "Play" buttons are 48 wide and the rest 50.
            var button = new Calnevo.Localization.LocalButton { Content = label, ToolTip = tip, Width = (action == "Live" || action == "Pause" || action == "Play") ? 48 : 50, Height = 30, Margin = new System.Windows.Thickness(3), Padding = new System.Windows.Thickness(2), HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center, VerticalContentAlignment = System.Windows.VerticalAlignment.Center, Background = System.Windows.Media.Brushes.Black, Foreground = System.Windows.Media.Brushes.White, BorderBrush = System.Windows.Media.Brushes.DimGray };
            // Each button sends its action name with the default group and camera of -1.
            button.Click += (_, _) => SendCameraCommand(action);
            buttons.Children.Add(button);
        }
        Button("◀ Auto", "PreviousCar", "Vorheriges Fahrzeug"); Button("Auto ▶", "NextCar", "Nächstes Fahrzeug");
        Button("◀◀", "Slower", "Rückwärts / langsamer spulen"); Button("▶▶", "Faster", "Vorwärts / schneller spulen");
        Button("▶", "Play", "Wiedergabe"); Button("Ⅱ", "Pause", "Wiedergabe pausieren");
        Button("LIVE", "Live", "Zurück zu Live und zum vorherigen Kamerafahrzeug");
        stack.Children.Add(_cameraCommandStatus);
        var border = new System.Windows.Controls.Border { Style = (System.Windows.Style)Resources["Card"], Padding = new System.Windows.Thickness(10) };
        border.Child = new System.Windows.Controls.ScrollViewer { Content = stack, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
        return border;
    }

    private async void SendCameraCommand(string action, int group = -1, int camera = -1) {
        // Returns silently when locked, closed, in layout editing or without overview access; the
        // status text is left unchanged.
        if (!IsUnlocked || _closed || _editing || !HasOverviewAccess) return;
        // Outside example mode, race control's "Live" is delegated to `RaceReturnLive`; its result
        // message, or the exception message on failure, becomes the status.
        if (!_example && _raceControl && action == "Live" && RaceReturnLive != null) {
            try { _cameraCommandStatus.Text = (await RaceReturnLive()).Message; } catch (System.Exception ex) { _cameraCommandStatus.Text = ex.Message; }
            return;
        }
        // Otherwise example mode only reports a notice, "Live" calls `ReturnPitwallLive`, and any
        // other action goes to `ControlPitwallCamera` with group and camera (-1 unless from the
        // selector); the returned string is shown as status.
        _cameraCommandStatus.Text = _example ? "Beispielmodus: keine Kameraansteuerung." : action == "Live" ? _telemetry.ReturnPitwallLive(_sessionIdentity) : _telemetry.ControlPitwallCamera(action, _sessionIdentity, group, camera);
    }

    private void PaintCameraControls() {
        // Throttles repaints to at most one per 250 ms; called 60 times a second, it repaints
        // about four times.
        if ((System.DateTime.UtcNow - _lastCameraPaint) < System.TimeSpan.FromMilliseconds(250)) return;
        _lastCameraPaint = System.DateTime.UtcNow;
        // Session and frame are captured together, so the driver lookup below uses the same
        // snapshot as the camera fields.
        var (session, frame) = _telemetry.CaptureVision();
        var cameras = _example ? System.Array.Empty<BridaLor.Pitwall.PitwallCameraChoice>() : _telemetry.CapturePitwallCameras();
        // Set before touching the selector so its `SelectionChanged` handler ignores the changes
        // made below.
        _paintingCamera = true;
        try {
            // `ItemsSource` is replaced only when the camera list differs element by element, so
            // an unchanged list does not reset the selector on every repaint.
            if (_cameraSelector.ItemsSource is not BridaLor.Pitwall.PitwallCameraChoice[] existing || !existing.SequenceEqual(cameras))
                _cameraSelector.ItemsSource = cameras;
            // Selection is left alone while the drop-down is open so the user's browsing is not
            // overridden.
            if (!_cameraSelector.IsDropDownOpen)
                _cameraSelector.SelectedItem = cameras.FirstOrDefault(c => c.Group == frame.CameraGroup && c.Camera == frame.CameraNumber);
            // The selector is enabled only outside example mode, with a connected frame and the
            // local driver not in the car.
            _cameraSelector.IsEnabled = !_example && frame.IsConnected && frame.LocalIsInCar == false;
            // Shows "#number · name" for the car the camera follows, or "—" in example mode or
            // when that car index has no driver entry.
            _cameraNow.Text = !_example && session.Drivers.TryGetValue(frame.CameraCarIdx, out var d) ? "#" + d.CarNumber + " · " + d.DisplayName : "—";
        } finally {
            // Cleared in `finally` so an exception during painting cannot leave the selector's
            // commands blocked.
            _paintingCamera = false;
        }
    }
}
