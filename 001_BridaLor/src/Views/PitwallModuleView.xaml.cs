/*
 * Builds code-side parts of the pitwall view: brake bias, TC and ABS step buttons, a driver-inputs
 * chart card, and layout saving with a movable layout editor panel. An adjustment click goes
 * through SendAdjustment, which throttles it, asks CaptureAdjustment for a request and sends it
 * through the team room. PaintAdjustments then matches the room's pit result to the stored request
 * id and compares the control value from before the send with the current one. Layout edits call
 * QueueLayoutSave, which restarts a 350 ms timer that ends in FlushLayoutSave. The _applyingLayout
 * flag keeps edits made while a layout is being applied from being saved again.
 */
using Calnevo.Localization;
using BridaLor.Pitwall;
using BridaLor.Vision.Telemetry;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace BridaLor.Views;

public partial class PitwallModuleView
{
    /// <summary>
    /// Builds one row per kind and stores its buttons and label in _adjustmentRows under the kind
    /// string. PaintAdjustments walks that dictionary later, so a kind must also appear in
    /// ControlValue, or its label stays "—" and its buttons stay disabled.
    /// </summary>
    private FrameworkElement CreateCarAdjustmentControls()
    {
        var stack = new StackPanel();
        string[] kinds = ["BB", "TC", "ABS"];
        foreach (var control in kinds)
        {
            var row = new DockPanel { Margin = new Thickness(0, 5, 0, 5) };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            var minus = new Button { Content = "−", Width = 38, Height = 30, Margin = new Thickness(0,0,6,0) };
            var plus = new Button { Content = "+", Width = 38, Height = 30 };
            minus.Click += (_, _) => SendAdjustment(control, -1);
            plus.Click += (_, _) => SendAdjustment(control, 1);
            buttons.Children.Add(minus); buttons.Children.Add(plus);
            // The buttons are docked right before the label is added, so the label, as the last
            // DockPanel child, fills the remaining width.
            DockPanel.SetDock(buttons, Dock.Right);
            row.Children.Add(buttons);
            var label = new TextBlock { Text = control + " —", Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(label);
            stack.Children.Add(row);
            _adjustmentRows[control] = (minus, plus, label);
        }
        stack.Children.Add(_adjustmentStatus);
        return new Expander { Header = "BB / TC / ABS ändern", Content = stack, Foreground = Brushes.White, Margin = new Thickness(0,6,0,0) };
    }

    /// <summary>
    /// Returns null as soon as any gate fails. PaintAdjustments calls this to enable or disable the
    /// buttons, so any failed condition disables them as well as stopping a send. The room must
    /// have received data within the last 1 s and must report protocol version 9 or higher.
    /// </summary>
    private TeamPitRequest? CaptureAdjustment(string control, int direction)
    {
        var room = TeamView.CaptureRoom();
        var state = room.State;
        if (_raceControl || _example || _editing || _closed || !IsUnlocked || !HasOverviewAccess ||
            !_model.IsLive || PitwallPlayback.IsDelayed(_strategyFrame) || !room.IsConnected || room.IsExample ||
            room.ReceiveAge >= 1 || state is null || state.ProtocolVersion < 9 ||
            !state.Members.Any(m => m.Id == state.SelfId && m.CanViewPitwall)) return null;
        // The target car is the model row whose car index equals the current focus.
        var row = _model.Rows.FirstOrDefault(r => r.CarIdx == _focus);
        if (row is null) return null;
        // A member qualifies when its age plus the room's receive age is under 1 s (0.6 + 0.3
        // passes, 0.6 + 0.5 fails). Its car number, driver and session must also match and its pit
        // access must be service version 3 or higher. Zero matches or more than one give null, so
        // an ambiguous car gets no command.
        var candidates = state.Members.Where(m => m.AgeSeconds + room.ReceiveAge < 1 && m.Data is { } data &&
                data.Number == row.Number && data.Driver == row.Driver && data.SessionId == _strategySession.SessionIdentity &&
                data.PitAccess is { ServiceVersion: >= 3 }).ToArray();
        if (candidates.Length != 1) return null;
        var source = candidates[0]; var data = source.Data!;
        var action = new TeamControlAdjustment(control, direction);
        // The driver must list the action in AvailableAdjustments, compared ordinally, and must
        // report a current value for that control.
        if (!action.IsValid || data.AvailableAdjustments?.Contains(action.Action, StringComparer.Ordinal) != true || ControlValue(data.Controls, control) is null) return null;
        // The request id is a new GUID in "N" format: 32 hex digits without dashes.
        // PaintAdjustments later matches the pit result against this id.
        return new TeamPitRequest(Guid.NewGuid().ToString("N"), source.Id, data.PitAccess.Grant, data.SessionId, data.Number, data.Driver,
            data.PitAccess.SessionTime, 0, false, null, action);
    }

    /// <summary>
    /// Unknown kinds and null controls both yield null.
    /// </summary>
    private static float? ControlValue(TeamCarControls? controls, string kind) => kind switch
    {
        "BB" => controls?.BrakeBias,
        "TC" => controls?.Tc,
        "ABS" => controls?.Abs,
        _ => null
    };

    private async void SendAdjustment(string control, int direction)
    {
        // Drops the click while a send is in flight or within 0.30 s of the last one.
        if (_adjustmentSending || DateTime.UtcNow - _adjustmentSent < TimeSpan.FromSeconds(.30)) return;
        var request = CaptureAdjustment(control, direction);
        if (request is null) return;
        _adjustmentSending = true;
        _adjustmentId = request.Id;
        // Request data is copied before the await, so the status text still names the original car
        // even if the focus changes during the send.
        _adjustmentTarget = "#" + request.Number + " · " + request.Driver;
        _adjustmentControl = control;
        // Holds the value before sending. PaintAdjustments compares it with later values to tell a
        // real change from a bare "sent".
        _adjustmentBefore = ControlValue(_focusControls, control);
        // The timestamp is set before awaiting, so the throttle already covers the time the send
        // is in progress.
        _adjustmentSent = DateTime.UtcNow;
        try { await TeamView.SendPitCommandAsync(request); }
        catch { _adjustmentError = "Verbindung unterbrochen. Keine automatische Wiederholung."; _adjustmentId = ""; }
        finally { _adjustmentSending = false; PaintAdjustments(); }
    }

    private void PaintAdjustments()
    {
        if (_raceControl) return;
        // The key joins session identity and focus. When either changes, the pending id, the error
        // and the status text are cleared.
        var selection = _sessionIdentity + "|" + _focus.ToString();
        if (selection != _adjustmentSelection) { _adjustmentSelection = selection; _adjustmentId = ""; _adjustmentError = ""; _adjustmentStatus.Text = ""; }
        foreach (var pair in _adjustmentRows)
        {
            var value = ControlValue(_focusControls, pair.Key);
            // BB uses one decimal and a percent sign, so 54.3 shows "BB · 54.3 %". TC and ABS drop
            // a zero decimal, so 3 shows "3" and 2.5 shows "2.5".
            pair.Value.Text.Text = pair.Key + " · " + (value is float shown ? shown.ToString(pair.Key == "BB" ? "0.0" : "0.#") + (pair.Key == "BB" ? " %" : "") : "—");
            // Uses the same 0.30 s window as SendAdjustment's throttle, so the buttons read as
            // disabled while a click would be ignored.
            bool sending = DateTime.UtcNow - _adjustmentSent < TimeSpan.FromSeconds(.30);
            pair.Value.Minus.IsEnabled = !_adjustmentSending && !sending && CaptureAdjustment(pair.Key, -1) is not null;
            pair.Value.Plus.IsEnabled = !_adjustmentSending && !sending && CaptureAdjustment(pair.Key, 1) is not null;
            pair.Value.Plus.ToolTip = pair.Value.Minus.ToolTip = "Ein Schritt. Fahrer muss die Taste im Teamraum zuordnen und iRacing im Vordergrund haben.";
        }
        // A failed send keeps its error in place of the hint until the selection changes.
        if (_adjustmentId.Length == 0) { _adjustmentStatus.Text = _adjustmentError.Length > 0 ? _adjustmentError : "Fahrer: Tasten einmal im Teamraum zuordnen."; return; }
        // Only the room's current PitResult is checked. A result with another id counts as not yet
        // answered.
        var result = TeamView.CaptureRoom().State?.PitResult;
        if (result?.Id == _adjustmentId)
        {
            // A change counts only if both values exist and differ by more than 0.001. For
            // example, 54.0 to 54.5 is a change, while an unchanged value or a missing before
            // value is not.
            bool changed = _adjustmentBefore is float before && ControlValue(_focusControls, _adjustmentControl!) is float after && Math.Abs(after - before) > .001;
            _adjustmentStatus.Text = _adjustmentTarget + " · " + (result.Status switch
            {
                "sent" when changed => "Geänderter Ist-Wert empfangen.",
                "sent" => "Taste gesendet · Ist-Wert prüfen.",
                "rejected" => "Nicht gesendet. Tastenbelegung und aktives iRacing-Fenster prüfen.",
                "expired" => "Befehl abgelaufen. Nicht wiederholt.",
                "failed" => "Versand fehlgeschlagen. Ist-Wert prüfen.",
                _ => "Warte auf Fahrer-Control …"
            });
        }
        else _adjustmentStatus.Text = DateTime.UtcNow - _adjustmentSent > TimeSpan.FromSeconds(4) ? "Keine Bestätigung. Ist-Wert prüfen; keine automatische Wiederholung." : "Warte auf Fahrer-Control …";
    }

    private void RekoGuide_Click(object sender, RoutedEventArgs e)
    {
        // The guide opens only in race control mode while the view is open, unlocked and has
        // overview access. A failure to open it shows an information box instead of throwing.
        if (!_raceControl || _closed || !IsUnlocked || !HasOverviewAccess) return;
        try { _launchGuide(Services.RekoGuide.CreateOpenRequest()); }
        catch (Exception)
        {
            System.Windows.MessageBox.Show(ModuleLanguage.Text("Die ReKo-Anleitung konnte nicht geöffnet werden. Prüfe, ob die PDF im Programmordner unter Documentation vorhanden ist und ein PDF-Programm eingerichtet ist."), ModuleLanguage.Text("Anleitung"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Layout from top to bottom: a title with the time-window selector on the right, a delay row
    /// with slider and ABS/TC lamps, and a status line. The chart, as the last child, fills the
    /// rest.
    /// </summary>
    private FrameworkElement CreateInputsWidget()
    {
        _inputChart.ToolTip = new LocalTextBlock { Text = "Blassere Linien überbrücken kurze Datenpausen bis 1 s. Nur die Darstellung wird ergänzt, nicht die Messwerte." };
        var itemTemplate = new FrameworkElementFactory(typeof(TextBlock));
        // An empty Binding binds to the item itself, so the int seconds values in the selector
        // show as plain text.
        itemTemplate.SetBinding(TextBlock.TextProperty, new Binding());
        _inputWindow.ItemTemplate = new DataTemplate { VisualTree = itemTemplate };
        var panel = new DockPanel();
        var controls = new DockPanel();
        var small = new StackPanel { Orientation = Orientation.Horizontal };
        small.Children.Add(new LocalTextBlock { Text = "Zeitachse", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0,0,5,0), FontSize = 11 });
        small.Children.Add(_inputWindow);
        small.Children.Add(new TextBlock { Text = "s", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4,0,0,0) });
        DockPanel.SetDock(small, Dock.Right);
        controls.Children.Add(small);
        _inputTitle.TextTrimming = TextTrimming.CharacterEllipsis;
        controls.Children.Add(_inputTitle);
        DockPanel.SetDock(controls, Dock.Top);
        panel.Children.Add(controls);
        _inputWindow.SelectionChanged += (_, _) =>
        {
            // Ignores selections made while a layout is applied, and any item that is not an int.
            if (_applyingLayout || _inputWindow.SelectedItem is not int seconds) return;
            _layout = _layout with { InputWindowSeconds = seconds };
            _inputChart.WindowSeconds = seconds;
            QueueLayoutSave();
        };
        var delay = new WrapPanel { Margin = new Thickness(0,5,0,0) };
        delay.Children.Add(new LocalTextBlock { Text = "Verzögerung", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0,0,5,0) });
        delay.Children.Add(_inputDelay);
        delay.Children.Add(_inputDelayText);
        delay.Children.Add(_absLamp);
        delay.Children.Add(_tcLamp);
        _inputDelay.ValueChanged += (_, _) =>
        {
            // The slider value is rounded to 0.1 s, so 1.26 becomes 1.3. That rounded value drives
            // the label, the chart and the saved layout alike.
            double value = Math.Round(_inputDelay.Value, 1);
            _inputDelayText.Text = value.ToString("0.0") + " s";
            _inputChart.DelaySeconds = value;
            _inputChart.InvalidateVisual();
            // The chart follows the slider even while a layout is applied. Only the save is
            // suppressed then.
            if (!_applyingLayout) { _layout = _layout with { InputDelaySeconds = value }; QueueLayoutSave(); }
        };
        _inputDelayText.Text = "0.0 s";
        DockPanel.SetDock(delay, Dock.Top);
        panel.Children.Add(delay);
        _inputStatus.Margin = new Thickness(0,5,0,10);
        DockPanel.SetDock(_inputStatus, Dock.Top);
        panel.Children.Add(_inputStatus);
        panel.Children.Add(_inputChart);
        return new Border { Style = (Style)Resources["Card"], Child = panel };
    }

    private void PaintInputs(PitwallRow? row)
    {
        // Null shows "—" in gray, false shows gray and true shows lime green.
        void Lamp(TextBlock label, string name, bool? active)
        {
            label.Text = name + (active is null ? " —" : "");
            label.Foreground = active == true ? Brushes.LimeGreen : Brushes.Gray;
        }
        var now = DateTime.UtcNow;
        var room = TeamView.CaptureRoom();
        // The order matters: no room state clears the history, a non-live model pauses it and
        // keeps the samples, no selected row clears it, and otherwise the room data for that car
        // is added.
        if (room.State is null) _inputChart.History.Clear();
        else if (!_model.IsLive) _inputChart.History.Pause(now);
        else if (row is null) _inputChart.History.Clear();
        else _inputChart.History.UpdateRoom(room, _sessionIdentity!, row.Number, row.Driver, _example, now);
        _inputTitle.Text = row is null ? "FAHRER-INPUTS" : "FAHRER-INPUTS · #" + row.Number + " · " + row.Driver;
        // Live wins first. Without live data, it asks for a car selection, then reports a data
        // pause if old samples remain, and otherwise reports no inputs.
        _inputStatus.Text = _inputChart.History.IsLive
            ? (_example ? "BEISPIELDATEN · NICHT LIVE" : "LIVE · freigegebene Inputs")
            : row is null ? "Fahrzeug auswählen"
            : _inputChart.History.Samples.Count > 0 ? "Datenpause · letzter Verlauf"
            : "Keine aktuellen freigegebenen Inputs dieses Fahrers.";
        // The lamps read the sample at the configured delay, so they match the delayed chart and
        // not the newest sample.
        var current = _inputChart.History.AtDelay(_layout.InputDelaySeconds);
        Lamp(_absLamp, "ABS", current?.AbsActive);
        Lamp(_tcLamp, "TC", current?.TcActive);
        if (_inputChart.IsVisible) _inputChart.InvalidateVisual();
    }

    private void QueueLayoutSave()
    {
        if (_closed || _applyingLayout) return;
        _layoutDirty = true;
        LayoutSaveStatus.Text = "Wird automatisch gespeichert …";
        // The timer is created once, runs at background priority on this view's dispatcher, and
        // calls FlushLayoutSave on each tick.
        _layoutAutoSaveTimer ??= new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(350),
            System.Windows.Threading.DispatcherPriority.Background, (_, _) => FlushLayoutSave(), Dispatcher);
        // Stop then Start restarts the 350 ms countdown, so a burst of edits saves once, 350 ms
        // after the last one.
        _layoutAutoSaveTimer.Stop();
        _layoutAutoSaveTimer.Start();
    }

    private void CaptureColumnOrder() => _layout = _layout with
    {
        ColumnOrder = TimingGrid.Columns.Skip(1).OrderBy(c => c.DisplayIndex).Select(c => c.Header.ToString()).ToArray()
    };

    /// <summary>Persists an unflushed edit.</summary>
    private bool FlushLayoutSave(bool force = false)
    {
        // Stops the timer first, so a direct flush is not repeated by a pending tick.
        _layoutAutoSaveTimer?.Stop();
        if (!_layoutDirty && !force) return true;
        CaptureColumnOrder();
        // On a failed persist the dirty flag stays set, so a later flush tries again.
        if (!PersistLayout()) return false;
        _layoutDirty = false;
        return true;
    }

    private void LayoutEditor_DragDelta(object sender, DragDeltaEventArgs e)
    {
        // Drags are ignored outside edit mode and when either delta is not finite, such as NaN or
        // infinity.
        if (!_editing || _closed || !double.IsFinite(e.HorizontalChange) || !double.IsFinite(e.VerticalChange)) return;
        PositionLayoutEditor(e.HorizontalChange, e.VerticalChange);
        e.Handled = true;
    }

    private void EditorViewport_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (_editing) PositionLayoutEditor();
    }

    private void PositionLayoutEditor(double dx = 0, double dy = 0)
    {
        double width = UnlockedPanel.ActualWidth, height = UnlockedPanel.ActualHeight;
        // Viewports of 16 px or less in either direction are skipped, so the size math below never
        // goes negative.
        if (width <= 16 || height <= 16) return;
        double panelWidth = Math.Min(355, width - 16), panelHeight = Math.Min(720, height - 16);
        // The default position is 30 px from the right edge, at Y 78. With width 1200, the panel
        // width is 355, the default X is 815 and X is clamped to 8–837. Math.Max keeps the clamp's
        // upper bound at least 8 on narrow views.
        _editorX = Math.Clamp((_editorX ?? width - panelWidth - 30) + dx, 8, Math.Max(8, width - panelWidth - 8));
        _editorY = Math.Clamp((_editorY ?? 78) + dy, 8, Math.Max(8, height - panelHeight - 8));
        LayoutEditor.HorizontalAlignment = HorizontalAlignment.Left;
        LayoutEditor.Width = panelWidth;
        LayoutEditor.Height = panelHeight;
        LayoutEditor.Margin = new Thickness(_editorX.Value, _editorY.Value, 0, 0);
    }

    private void InitializeLayout()
    {
        _layout = PitwallLayoutSettings.Read(_layoutPath);
        // Only in race control mode with an operations factory, and only for a saved widget layout
        // that lacks "Reko".
        if (_raceControl && _operationsFactory is not null && _layout.Widgets.Count > 0 && !_layout.Widgets.ContainsKey("Reko"))
        {
            // Every widget at Y 416 or lower down the page is moved down by 532, so a widget at
            // 500 goes to 1032. This leaves 12 px below the 520-high Reko widget inserted at 416.
            var moved = _layout.Widgets.ToDictionary(p => p.Key, p => p.Value.Y >= 416 ? p.Value with { Y = p.Value.Y + 532 } : p.Value);
            // The Reko width is at least 720 or the widest right edge. With right edges of 900 and
            // 1400, the width is 1400.
            moved["Reko"] = new PitwallWidgetPlacement(0, 416, Math.Max(720, moved.Values.Select(p => p.X + p.Width).DefaultIfEmpty(1200).Max()), 520);
            _layout = _layout with { Widgets = moved };
            QueueLayoutSave();
        }
        EventNameSelector.ItemsSource = new[] { new PitwallChoice("Number", "Fahrzeugnummer"), new PitwallChoice("Driver", "Fahrername"), new PitwallChoice("Team", "Teamname") };
        // The race control list has no "Team" option.
        LineFlashSelector.ItemsSource = _raceControl
            ? new[] { new PitwallChoice("Off", "Start/Ziel: Aus"), new PitwallChoice("All", "Start/Ziel: Alle") }
            : new[] { new PitwallChoice("Off", "Start/Ziel: Aus"), new PitwallChoice("All", "Start/Ziel: Alle"), new PitwallChoice("Team", "Start/Ziel: Team") };
        ApplyLayout();
        TimingGrid.ColumnReordered += (_, _) =>
        {
            // Column drags are saved only in edit mode and never while a layout is being applied.
            if (_editing && !_applyingLayout) { CaptureColumnOrder(); QueueLayoutSave(); }
        };
    }
}
