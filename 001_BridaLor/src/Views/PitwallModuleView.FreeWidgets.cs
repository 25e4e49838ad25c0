/*
 * Turns the module's fixed panels into freely placed widgets. Each card is wrapped in a clipped
 * host grid with move, resize and edge thumbs, and the hosts sit on a canvas in the workspace's
 * second row. A widget's position comes from the stored layout or, if none is stored, from
 * DefaultPlacement. ApplyWidgetLayout writes placements, visibility and grip state to every host,
 * and ChangeWidget stores an edited placement in a new layout record, reapplies it and queues a
 * save. The weather card keeps one value block per presenter label, and PaintWeather refreshes
 * these at most every half second unless availability changes.
 */
using System.Threading.Tasks;
using System.Windows.Controls.Primitives;
using Calnevo.Localization;
using BridaLor.Pitwall;
using BridaLor.Vision.Telemetry;

namespace BridaLor.Views;

public partial class PitwallModuleView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Carries an int, a string and a bool to subscribers attached from outside this view.
    /// </summary>
    public event Action<int, string, bool>? RaceOverviewFocusChanged;
    /// <summary>
    /// Optional asynchronous callback that returns a success flag and a message; it stays null
    /// until a handler is assigned.
    /// </summary>
    internal Func<Task<(bool Success, string Message)>>? RaceReturnLive { get; set; }

    /// <summary>
    /// Must run once, before any layout is applied: it fills _widgetCards and _widgetHosts with
    /// matching keys, which ApplyWidgetLayout relies on when it indexes one dictionary by the
    /// other's keys.
    /// </summary>
    private void InitializeFreeWidgets()
    {
        // Race control has no Inputs or Events card, so their names are dropped as well; every
        // card added below must still have a WidgetNames entry, because the move bar's caption
        // indexes WidgetNames by key.
        if (_raceControl) { WidgetNames.Remove("Inputs"); WidgetNames.Remove("Events"); }
        // Assumes StatusPanel holds at least three children, each a Border around a StackPanel.
        // The array is taken before Clear so the borders survive detaching; a WPF element can have
        // only one parent, so they must leave StatusPanel before a host grid can adopt them.
        var existingStatus = StatusPanel.Children.Cast<System.Windows.FrameworkElement>().ToArray();
        StatusPanel.Children.Clear();
        for (var i = 0; i < 3; i++)
        {
            ((System.Windows.Controls.Border)existingStatus[i]).Padding = new System.Windows.Thickness(8, 4, 8, 4);
            foreach (var text in ((System.Windows.Controls.StackPanel)((System.Windows.Controls.Border)existingStatus[i]).Child).Children.OfType<System.Windows.Controls.TextBlock>())
            {
                // The three main readouts stay legible at 13 pt, and every other text in the
                // compact status cards drops to 9 pt.
                text.FontSize = text == TimeText || text == FlagsText || text == CountText ? 13 : 9;
                text.Margin = new System.Windows.Thickness(0);
            }
            // The first three entries of PitwallWidgetPlacement.Keys name the status cards; these
            // are the keys DefaultPlacement lays out in a row of 46 px tall cards.
            _widgetCards.Add(PitwallWidgetPlacement.Keys[i], existingStatus[i]);
        }
        // Clearing these containers releases their children, so the cards can be re-parented into
        // host grids below.
        RacePanels.Children.Clear();
        AnalysisPanel.Children.Clear();
        _widgetCards.Add("Map", MapPanel);
        _widgetCards.Add("Timing", TimingPanel);
        _widgetCards.Add("Focus", FocusPanel);
        if (!_raceControl) _widgetCards.Add("Events", EventsPanel);
        _widgetCards.Add("Weather", CreateWeatherWidget());
        InitializeFocusWidget();
        if (!_raceControl) _widgetCards.Add("Inputs", CreateInputsWidget());
        _widgetCards.Add("Relative", CreateRelativeWidget());
        _widgetCards.Add("Video", CreateVideoWidget());
        _widgetCards.Add("Camera", CreateCameraWidget());
        if (_raceControl && _operationsFactory != null)
        {
            // Race control with an operations factory gets an extra full-width card whose content
            // is built by the factory.
            WidgetNames["Reko"] = "Rennleitungszentrale";
            _widgetCards.Add("Reko", new System.Windows.Controls.Border
            {
                Style = (System.Windows.Style)Resources["Card"],
                Padding = new System.Windows.Thickness(0),
                Child = _operationsFactory()
            });
        }
        // The original panels are collapsed, and row 1 takes all remaining height while rows 2 and
        // 3 shrink to zero. This requires Workspace to define at least four rows.
        StatusPanel.Visibility = RacePanels.Visibility = AnalysisPanel.Visibility = System.Windows.Visibility.Collapsed;
        Workspace.RowDefinitions[1].Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);
        var adapter = Workspace.RowDefinitions[2]; var spacer = Workspace.RowDefinitions[3]; adapter.Height = spacer.Height = new System.Windows.GridLength(0);
        System.Windows.Controls.Grid.SetRow(_widgetCanvas, 1); Workspace.Children.Add(_widgetCanvas);
        foreach (var entry in _widgetCards)
        {
            var key = entry.Key; var card = entry.Value;
            // Grid attached values are reset because the card may still carry row or span settings
            // from its old container. The host grid below reads only the row, which is set to 1
            // right after.
            System.Windows.Controls.Grid.SetRow(card, 0); System.Windows.Controls.Grid.SetColumn(card, 0); System.Windows.Controls.Grid.SetColumnSpan(card, 1); System.Windows.Controls.Grid.SetRowSpan(card, 1);
            card.Margin = new System.Windows.Thickness(0);
            // ClipToBounds stops content from drawing past the host when a widget is resized
            // smaller than its card. The zero-height first row leaves the star-sized second row to
            // hold the card and every grip.
            var host = new System.Windows.Controls.Grid { ClipToBounds = true };
            host.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(0) });
            host.RowDefinitions.Add(new System.Windows.Controls.RowDefinition());
            System.Windows.Controls.Grid.SetRow(card, 1); host.Children.Add(card);
            // Move bar: a 32 px strip over the card's top edge. Drag deltas are not read;
            // DragWidgetFromPointer gets only the key and the mode.
            var move = new Thumb { Height = 32, VerticalAlignment = System.Windows.VerticalAlignment.Top, Cursor = System.Windows.Input.Cursors.SizeAll, Tag = "Move" }; System.Windows.Controls.Grid.SetRow(move, 1);
            var bar = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border)); bar.SetValue(System.Windows.Controls.Border.BackgroundProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(64, 45, 48)));
            var barText = new System.Windows.FrameworkElementFactory(typeof(LocalTextBlock)); barText.SetValue(System.Windows.Controls.TextBlock.TextProperty, "⠿  " + WidgetNames[key] + " verschieben"); barText.SetValue(System.Windows.FrameworkElement.MarginProperty, new System.Windows.Thickness(10, 8, 0, 0)); barText.SetValue(System.Windows.Controls.TextBlock.FontSizeProperty, 11.0); barText.SetValue(System.Windows.Controls.TextBlock.ForegroundProperty, System.Windows.Media.Brushes.White); bar.AppendChild(barText);
            move.Template = new System.Windows.Controls.ControlTemplate(typeof(Thumb)) { VisualTree = bar };
            // DragCompleted passes Canceled, so an aborted drag is reported to EndWidgetDrag the
            // same way as a finished one.
            move.DragStarted += (_, _) => BeginWidgetDrag(key, "Move"); move.DragDelta += (_, _) => DragWidgetFromPointer(key, "Move"); move.DragCompleted += (_, e) => EndWidgetDrag(key, e.Canceled); host.Children.Add(move);
            // The 30×30 corner grip resizes width and height together; the mode string tells the
            // shared drag handlers which change to make.
            var size = new Thumb { Width = 30, Height = 30, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Bottom, Cursor = System.Windows.Input.Cursors.SizeNWSE, Tag = "Resize", ToolTip = "Größe ändern" };
            var handle = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border)); handle.SetValue(System.Windows.Controls.Border.BackgroundProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(214, 48, 66))); size.Template = new System.Windows.Controls.ControlTemplate(typeof(Thumb)) { VisualTree = handle }; System.Windows.Controls.Grid.SetRow(size, 1);
            size.DragStarted += (_, _) => BeginWidgetDrag(key, "Resize"); size.DragDelta += (_, _) => DragWidgetFromPointer(key, "Resize"); size.DragCompleted += (_, e) => EndWidgetDrag(key, e.Canceled);
            foreach (var edge in new[] { "Width", "Height" })
            {
                var edgeHandle = new Thumb { Tag = edge, HorizontalAlignment = edge == "Width" ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Stretch, VerticalAlignment = edge == "Height" ? System.Windows.VerticalAlignment.Bottom : System.Windows.VerticalAlignment.Stretch, Cursor = edge == "Width" ? System.Windows.Input.Cursors.SizeWE : System.Windows.Input.Cursors.SizeNS, ToolTip = edge == "Width" ? "Breite ändern" : "Höhe ändern" };
                // The right strip is inset 32 px at the top and 30 px at the bottom, and the
                // bottom strip 30 px on the right. This keeps the strips clear of the move bar and
                // the corner grip.
                if (edge == "Width") { edgeHandle.Width = 12; edgeHandle.Margin = new System.Windows.Thickness(0, 32, 0, 30); } else { edgeHandle.Height = 12; edgeHandle.Margin = new System.Windows.Thickness(0, 0, 30, 0); }
                var line = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border)); line.SetValue(System.Windows.Controls.Border.BackgroundProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(160, 110, 70, 75))); edgeHandle.Template = new System.Windows.Controls.ControlTemplate(typeof(Thumb)) { VisualTree = line }; System.Windows.Controls.Grid.SetRow(edgeHandle, 1);
                edgeHandle.DragStarted += (_, _) => BeginWidgetDrag(key, edge); edgeHandle.DragDelta += (_, _) => DragWidgetFromPointer(key, edge); edgeHandle.DragCompleted += (_, e) => EndWidgetDrag(key, e.Canceled); host.Children.Add(edgeHandle);
            }
            // Added after the edge strips so the corner grip sits above them in z-order.
            host.Children.Add(size);
            _widgetHosts.Add(key, host); _widgetCanvas.Children.Add(host);
        }
    }
    private System.Windows.FrameworkElement CreateWeatherWidget()
    {
        var stack = new System.Windows.Controls.WrapPanel();
        // The labels come from presenting null weather. PaintWeather later indexes _weatherValues
        // with the keys of real data, so those keys must be among these labels.
        foreach (var label in PitwallWeatherPresenter.Present(null).Keys)
        {
            var item = new System.Windows.Controls.StackPanel { Width = 205, Margin = new System.Windows.Thickness(0,0,10,16) };
            item.Children.Add(new LocalTextBlock { Text = label, FontSize = 10, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(160,160,160)) });
            var value = new LocalTextBlock { Text = "—", FontSize = 17, Margin = new System.Windows.Thickness(0,5,0,0), TextWrapping = System.Windows.TextWrapping.Wrap };
            if (label == "REGEN · AKTUELL") item.ToolTip = "Aktueller Niederschlag an Start/Ziel, nicht die Regenwahrscheinlichkeit.";
            item.Children.Add(value); _weatherValues.Add(label, value); stack.Children.Add(item);
        }
        var content = new System.Windows.Controls.DockPanel();
        var title = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0,0,0,8) }; title.Children.Add(new LocalTextBlock { Text = "WETTERMONITOR", FontSize = 11, VerticalAlignment = System.Windows.VerticalAlignment.Center, Foreground = System.Windows.Media.Brushes.Silver });
        System.Windows.Controls.DockPanel.SetDock(title, System.Windows.Controls.Dock.Top); content.Children.Add(title);
        // Horizontal scrolling is disabled so the WrapPanel wraps its 205 px tiles to the card
        // width and scrolls only vertically.
        content.Children.Add(new System.Windows.Controls.ScrollViewer {Content=stack, VerticalScrollBarVisibility=System.Windows.Controls.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility=System.Windows.Controls.ScrollBarVisibility.Disabled});
        return new System.Windows.Controls.Border { Style=(System.Windows.Style)Resources["Card"], Child = content };
    }
    private void PaintWeather(PitwallWeatherData? weather)
    {
        var available = weather is not null;
        // Throttle: with availability unchanged, paints closer than 500 ms are skipped. Calls at
        // 0, 200 and 600 ms paint at 0 and 600. A switch between null and real data repaints at
        // once, so the "—" placeholders or live values never lag behind.
        if (available == _weatherWasAvailable && DateTime.UtcNow - _lastWeatherPaint < TimeSpan.FromMilliseconds(500)) return;
        _lastWeatherPaint = DateTime.UtcNow; _weatherWasAvailable = available;
        foreach (var item in PitwallWeatherPresenter.Present(weather)) _weatherValues[item.Key].Text = item.Value;
    }
    private PitwallWidgetPlacement DefaultPlacement(string key)
    {
        // A non-finite Workspace.Width (such as NaN for auto size) falls back to 1200, and the
        // result is never below 460.
        var width = Math.Max(460, double.IsFinite(Workspace.Width) ? Workspace.Width : 1200);
        if (_layout.Portrait)
        {
            // Portrait puts the status cards side by side 152 px apart, so indices 0, 1 and 2 land
            // at x 0, 152 and 304, each 144 px wide.
            if ((key == "Time" || key == "Flags" || key == "Count")) return new PitwallWidgetPlacement(Array.IndexOf(PitwallWidgetPlacement.Keys, key) * 152, 0, 144, 46);
            var order = new[] { "Map","Timing","Reko","Focus","Relative","Inputs","Weather","Events","Camera","Video" }; var y = 54.0;
            // Other widgets stack in this order, skipping missing cards, with a 12 px gap. Without
            // Reko: Map at y 54 (360 high), Timing at 426 (420 high), then Focus at 858. A key not
            // in the order falls through to the landscape switch.
            foreach (var item in order) if (_widgetCards.ContainsKey(item)) { var height = item == "Reko" ? 620.0 : item == "Weather" ? 420.0 : item == "Timing" ? 420.0 : 360.0; if (item == key) return new PitwallWidgetPlacement(0, y, width, height); y += height + 12; }
        }
        // top (144) doubles as the status card width. mapWidth splits the width minus the 12 px
        // gap by MapShare percent, so at width 1200 and share 50 it is 594 and Timing starts at x
        // 606. race pushes the lower rows down by Reko's 520 height plus the 12 px gap when that
        // card exists.
        var half = (width - 12) / 2; var top = 144.0; var mapWidth = (width - 12) * _layout.MapShare / 100; var race = _widgetCards.ContainsKey("Reko") ? 532 : 0;
        // Several defaults read the stored layout. Reko goes 12 px below the lowest stored
        // non-Reko widget, or to 416 when none is stored. Inputs, Relative and Video use fixed
        // minimums or an offset from the lowest stored widget, whichever is lower on the canvas.
        // Weather sits under Events at 758 = 416 + 330 + 12, or takes Events' slot at 416 in race
        // control.
        return key switch
        {
            "Time" => new PitwallWidgetPlacement(0, 0, top, 46),
            "Flags" => new PitwallWidgetPlacement(top + 8, 0, top, 46),
            "Count" => new PitwallWidgetPlacement((top + 8) * 2, 0, top, 46),
            "Map" => _layout.MapRight ? new PitwallWidgetPlacement(width - mapWidth, 54, mapWidth, 350) : new PitwallWidgetPlacement(0, 54, mapWidth, 350),
            "Timing" => _layout.MapRight ? new PitwallWidgetPlacement(0, 54, width - mapWidth - 12, 350) : new PitwallWidgetPlacement(mapWidth + 12, 54, width - mapWidth - 12, 350),
            "Reko" => new PitwallWidgetPlacement(0, _layout.Widgets.Count == 0 ? 416 : _layout.Widgets.Where(p => p.Key != "Reko").Select(p => p.Value.Y + p.Value.Height).DefaultIfEmpty(404).Max() + 12, width, 520),
            "Focus" => new PitwallWidgetPlacement(0, 416 + race, half, 480),
            "Events" => new PitwallWidgetPlacement(half + 12, 416 + race, half, 330),
            "Weather" => new PitwallWidgetPlacement(half + 12, (_raceControl ? 416 : 758) + race, half, 350),
            "Inputs" => new PitwallWidgetPlacement(0, Math.Max(1312, _layout.Widgets.Values.Select(p => p.Y + p.Height).DefaultIfEmpty().Max() + 12), width, 300),
            "Relative" => new PitwallWidgetPlacement(0, Math.Max(1624, _layout.Widgets.Values.Select(p => p.Y + p.Height).DefaultIfEmpty().Max() + 666), Math.Min(600, width), 330),
            "Camera" => new PitwallWidgetPlacement(0, 2520, Math.Min(600, width), 190),
            "Video" => new PitwallWidgetPlacement(0, Math.Max(2000, _layout.Widgets.Values.Select(p => p.Y + p.Height).DefaultIfEmpty().Max() + 12 + 998), width, 500),
            _ => new PitwallWidgetPlacement(half + 12, 758 + race, half, 350)
        };
    }
    /// <summary>
    /// A widget listed in HiddenWidgets is off regardless of anything else. Unlisted keys (the
    /// status cards) follow the shared Status flag, and the five always-on widgets can only be
    /// turned off through HiddenWidgets.
    /// </summary>
    private bool WidgetEnabled(string key) => !_layout.HiddenWidgets.Contains(key) && key switch
    {
        "Map" => _layout.Map,
        "Timing" => _layout.Timing,
        "Focus" => _layout.Focus,
        "Events" => _layout.Events,
        "Weather" => _layout.Weather,
        "Inputs" => true,
        "Relative" => true,
        "Video" => true,
        "Camera" => true,
        "Reko" => true,
        _ => _layout.Status
    };
    private void ApplyWidgetLayout()
    {
        // Video is stopped before layout whenever its widget is disabled, not only while it is
        // collapsed.
        if (!WidgetEnabled("Video")) StopVideo();
        foreach (var entry in _widgetHosts)
        {
            var key = entry.Key; var host = entry.Value;
            // A stored placement wins over the default; both go through Normalize with the
            // widget's key before use.
            var position = (_layout.Widgets.TryGetValue(key, out var stored) ? stored : DefaultPlacement(key)).Normalize(key);
            var visible = WidgetEnabled(key);
            // Expanded map mode shows only the map at the canvas origin, 730 high. Its width falls
            // back to ActualWidth rather than the 1200 used by DefaultPlacement.
            if (_mapExpanded) { visible = key == "Map"; if (visible) position = new PitwallWidgetPlacement(0, 0, Math.Max(460, double.IsFinite(Workspace.Width) ? Workspace.Width : Workspace.ActualWidth), 730); }
            host.Visibility = visible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed; System.Windows.Controls.Canvas.SetLeft(host, position.X); System.Windows.Controls.Canvas.SetTop(host, position.Y); host.Width = position.Width; host.Height = position.Height; _widgetCards[key].Visibility = visible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            // Grips are shown only while editing, so outside edit mode a widget cannot be moved or
            // resized.
            foreach (var grip in host.Children.OfType<Thumb>()) grip.Visibility = _editing ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }
        // The map toggle is disabled during editing, and the canvas extent is recomputed last
        // because it reads the host sizes and visibility just set.
        MapSizeButton.Content = _mapExpanded ? "VERKLEINERN" : "VERGRÖSSERN"; MapSizeButton.IsEnabled = !_editing; UpdateCanvasExtent();
    }
    private void ChangeWidget(string key, double dx, double dy, bool resize)
    {
        // Ignored outside edit mode, for a NaN or infinite delta, and for an unknown key.
        if (!_editing || !double.IsFinite(dx) || !double.IsFinite(dy) || !_widgetHosts.TryGetValue(key, out var host)) return;
        var current = new PitwallWidgetPlacement(System.Windows.Controls.Canvas.GetLeft(host), System.Windows.Controls.Canvas.GetTop(host), host.Width, host.Height);
        // Resize adds the delta to the size and a move adds it to the position. A move of (10, -4)
        // from (100, 54) gives (110, 50) before Normalize.
        var next = resize ? current with { Width = current.Width + dx, Height = current.Height + dy } : current with { X = current.X + dx, Y = current.Y + dy };
        next = next.Normalize(key); var all = new Dictionary<string, PitwallWidgetPlacement>(_layout.Widgets);
        // Every host that has no stored entry yet is saved at its current canvas placement.
        // Because some defaults depend on the stored layout, storing only the edited widget could
        // shift the others; this snapshot keeps them where they are.
        foreach (var item in _widgetHosts) if (!all.ContainsKey(item.Key)) all[item.Key] = new PitwallWidgetPlacement(System.Windows.Controls.Canvas.GetLeft(item.Value), System.Windows.Controls.Canvas.GetTop(item.Value), item.Value.Width, item.Value.Height);
        // The layout record is replaced, not mutated, then reapplied and queued for saving.
        all[key] = next; _layout = _layout with { Widgets = all }; ApplyWidgetLayout(); QueueLayoutSave();
    }
    private void UpdateCanvasExtent()
    {
        // Returns early before InitializeFreeWidgets has created any hosts.
        if (_widgetHosts.Count == 0) return;
        var visible = _widgetHosts.Values.Where(v => v.Visibility == System.Windows.Visibility.Visible).ToArray();
        // The extent covers the workspace width (at least 460) and the farthest right and bottom
        // edges of visible hosts, with at least 120 in height. Visible hosts ending at x 1200 and
        // y 1800 in a 1000 px wide workspace give 1200×1800.
        var width = Math.Max(Math.Max(460, Workspace.ActualWidth), visible.Select(v => System.Windows.Controls.Canvas.GetLeft(v) + v.Width).DefaultIfEmpty(460).Max());
        var height = Math.Max(120, visible.Select(v => System.Windows.Controls.Canvas.GetTop(v) + v.Height).DefaultIfEmpty(120).Max());
        // While an extent is pinned the canvas can only grow, and the pin is raised to the new
        // size.
        if (_dragCanvasExtent is { } pinned) { width = Math.Max(width, pinned.Width); height = Math.Max(height, pinned.Height); _dragCanvasExtent = new System.Windows.Size(width, height); }
        // Resetting Workspace.Height to NaN lets the workspace size itself to the canvas.
        _widgetCanvas.Width = width; _widgetCanvas.Height = height; Workspace.Height = double.NaN;
    }
}
