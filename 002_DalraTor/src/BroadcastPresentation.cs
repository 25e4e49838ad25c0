/*
 * Turns a BroadcastElement into a WPF visual placed on a canvas at its X and Y. Create resolves
 * each colour from the element's appearance, then the theme, then a fixed fallback. It stacks an
 * optional header, a logo and a kind-specific body over a shaped background, and adds designer
 * handles when editable. Body chooses by Kind: list widgets go to Tower, and the other kinds build
 * lines of text, a track map or an image. Flags and car logos come from the two static providers;
 * when these are unset, those images are left out.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace DalraTor;

/// <summary>
/// Builds the visual of one broadcast element on the 960×540 program canvas, for the designer
/// (editable, with a resize handle tagged "resize") and for the live output. The visual's Tag is
/// the element. The hub sets the flag and car-logo providers.
/// </summary>
public static class BroadcastPresentation
{
    /// <summary>
    /// When a provider is null or returns null, no flag or logo image is added.
    /// </summary>
    public static Func<string?, ImageSource?>? CountryFlagProvider { get; set; }
    public static Func<string?, ImageSource?>? CarLogoProvider { get; set; }

    /// <summary>The list widgets' columns in their default order, with the names the widget editor shows.</summary>
    public static readonly Dictionary<string, string> TowerColumns = new()
    {
        ["Position"] = "POSITION", ["Number"] = "NUMMER", ["Badge"] = "LOGO", ["Name"] = "NAME", ["Class"] = "KLASSE",
        ["Gap"] = "ABSTAND", ["LastLap"] = "LETZTE RUNDE", ["BestLap"] = "BESTE RUNDE", ["Pit"] = "BOX"
    };

    /// <summary>The saved column order (known columns only), followed by the columns it lacks in their default order.</summary>
    public static List<string> ColumnOrderOf(TimingTowerSettings tower) => tower.ColumnOrder.Where(TowerColumns.ContainsKey).Concat(TowerColumns.Keys).Distinct().ToList();

    /// <summary>
    /// Draws the element by the values the widget editor sets on its Appearance and Tower; an empty
    /// colour and a "Preset" choice keep the theme's value.
    /// </summary>
    public static FrameworkElement Create(BroadcastElement element, BroadcastTheme theme, RaceControlSnapshot? snapshot, RaceTrackMap? map, RaceCarItem? car, bool editable)
    {
        // A missing Appearance draws with default widget settings.
        var look = element.Appearance ?? new BroadcastWidgetSettings();
        // Each colour falls back in steps: the element's or editor's value, then the theme's, then
        // a fixed brush. An unparsable value also falls back.
        var accent = BrushOf(string.IsNullOrWhiteSpace(element.Accent) ? theme.Accent : element.Accent, Brushes.Red);
        var text = BrushOf(look.TextColor, BrushOf(theme.Text, Brushes.White));
        var muted = BrushOf(look.DetailColor, BrushOf(theme.Muted, Brushes.Gray));
        var content = new DockPanel { LastChildFill = true };
        // Images get no header, and no header is drawn when the title is blank.
        if (look.ShowHeader && !string.IsNullOrWhiteSpace(element.Title) && element.Kind != "Image")
        {
            var header = new Border { Background = BrushOf(look.HeaderBackground, accent), Padding = new Thickness(8, 0, 8, 0), Height = look.HeaderHeight };
            header.Child = Label(look, element.Title, BrushOf(look.HeaderColor, BrushOf(theme.AccentText, Brushes.White)), 13, FontWeights.Bold);
            content.Children.Add(Docked(header, Dock.Top));
        }
        // The logo docks left before the body is added, so the body fills what remains
        // (LastChildFill).
        if (element.Kind != "Image" && LoadImage(look.LogoPath) is { } logo)
            content.Children.Add(Docked(new Image { Source = logo, Width = look.LogoWidth, Stretch = Stretch.Uniform, Margin = new Thickness(4) }, Dock.Left));
        content.Children.Add(Body(element, look, theme, snapshot, map, car, text, muted, accent));
        // The root has the element's exact size and clips its content. Its Tag lets the designer
        // find the element from a hit visual.
        var root = new Grid { Width = element.Width, Height = element.Height, Tag = element, ClipToBounds = true };
        // Background and content are siblings in the grid, so BackgroundOpacity fades only the
        // panel and not the text. An image with no background colour gets a transparent panel, and
        // a negative border width counts as zero.
        root.Children.Add(Outline(new Border
        {
            Background = element.Kind == "Image" && look.Background.Length == 0 ? Brushes.Transparent : BrushOf(look.Background, BrushOf(theme.Panel, Brushes.Black)),
            BorderBrush = BrushOf(look.BorderColor, accent), BorderThickness = new Thickness(Math.Max(0, look.BorderWidth)),
            Opacity = look.BackgroundOpacity
        }, look.Shape, look.Slant, look.CornerRadius, element.Height));
        root.Children.Add(content);
        if (editable)
        {
            // The selection outline ignores hit testing, so clicks reach the element beneath it.
            root.Children.Add(new Border { BorderBrush = accent, BorderThickness = new Thickness(1), IsHitTestVisible = false });
            // The designer recognises the handle by its "resize" tag.
            root.Children.Add(new Rectangle
            {
                Tag = "resize", Width = 12, Height = 12, Fill = accent, Cursor = System.Windows.Input.Cursors.SizeNWSE,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom
            });
            // Hidden elements stay reachable in the designer, dimmed.
            if (!element.Visible) root.Opacity = 0.35;
        }
        else
        {
            // Opacity applies only to the live output, where hidden elements take no room.
            root.Opacity = look.Opacity;
            if (!element.Visible) root.Visibility = Visibility.Collapsed;
        }
        Canvas.SetLeft(root, element.X);
        Canvas.SetTop(root, element.Y);
        return root;
    }

    private static UIElement Body(BroadcastElement element, BroadcastWidgetSettings look, BroadcastTheme theme, RaceControlSnapshot? snapshot, RaceTrackMap? map, RaceCarItem? car, Brush text, Brush muted, Brush accent)
    {
        // A padding of -1 keeps each kind's own margins.
        Thickness Pad(double horizontal, double vertical) => look.Padding >= 0 ? new Thickness(look.Padding) : new Thickness(horizontal, vertical, horizontal, vertical);
        // Main line, detail line and the value box on the right, each shown as the editor sets.
        DockPanel Lines(string main, string detail, string value, Thickness margin)
        {
            var panel = new DockPanel { Margin = margin };
            // The value box is docked right before the text is added, so it keeps its width and
            // the text takes the rest. It is left out when the value is empty.
            if (look.ShowValue && value.Length > 0)
                panel.Children.Add(Docked(new Border
                {
                    Background = BrushOf(look.ValueBackground, accent), Padding = new Thickness(8, 2, 8, 2), VerticalAlignment = VerticalAlignment.Center,
                    Child = Label(look, value, BrushOf(look.ValueColor, BrushOf(theme.AccentText, Brushes.White)), 15, FontWeights.Bold)
                }, Dock.Right));
            var lines = new StackPanel();
            if (look.ShowMain)
            {
                var first = Label(look, main, text, 15);
                // Only the main line wraps; Label trims the detail line with an ellipsis.
                first.TextWrapping = TextWrapping.Wrap;
                lines.Children.Add(first);
            }
            if (look.ShowDetail && detail.Length > 0) lines.Children.Add(Label(look, detail, muted, 12));
            panel.Children.Add(lines);
            return panel;
        }
        // Cars without a position (0 or less) are left out and the rest are sorted by position.
        // Without a snapshot the list is empty.
        var cars = snapshot?.Cars.Where(item => item.Position > 0).OrderBy(item => item.Position).ToList() ?? [];
        switch (element.Kind)
        {
            // All three list kinds share Tower; a missing Tower uses default settings.
            case "Timing Tower" or "Starting Grid" or "Results":
                return Tower(element, element.Tower ?? new TimingTowerSettings(), look, theme, snapshot, cars, text, muted, accent, Pad(4, 4));
            case "Driver Card":
            {
                var panel = new DockPanel { Margin = Pad(6, 6) };
                if (CountryFlagProvider?.Invoke(car?.Country) is { } flag) panel.Children.Add(Docked(new Image { Source = flag, Height = 20, Margin = new Thickness(0, 0, 6, 0) }, Dock.Left));
                if (CarLogoProvider?.Invoke(car?.CarModel) is { } logo) panel.Children.Add(Docked(new Image { Source = logo, Height = 24, Margin = new Thickness(0, 0, 6, 0) }, Dock.Left));
                // With no car, or with custom text, the card shows Subtitle and ValueText.
                // Otherwise car 7 in position 3 gives "#7 " plus the name, a detail such as "Team
                // · GT3 · RUNDE 12" with empty parts skipped, and "P3" as the value.
                panel.Children.Add(car is null || look.UseCustomText
                    ? Lines(element.Subtitle, "", look.ValueText, new Thickness(0))
                    : Lines((look.ShowNumber ? $"#{car.Number} " : "") + NameOf(car.Driver, look.NameMode),
                        string.Join(" · ", new[] { car.TeamName, look.ShowClass ? car.CarClass : "", look.ShowLap ? $"RUNDE {car.Lap}" : "" }.Where(part => part.Length > 0)),
                        $"P{car.Position}", new Thickness(0)));
                return panel;
            }
            // A map needs at least two points; otherwise the element falls through to the default
            // text body.
            case "Track Map" when map is { Points.Count: > 1 }:
            {
                var canvas = new Canvas { Margin = Pad(6, 6) };
                // The drawing area is the element less 12 pixels each way, and less the header
                // height when a header is shown. Math.Max keeps each side at least 1.
                var width = Math.Max(1, element.Width - 12);
                var height = Math.Max(1, element.Height - 12 - (look.ShowHeader ? look.HeaderHeight : 0));
                var line = new Polyline { Stroke = text, StrokeThickness = look.MapStrokeWidth };
                // Map coordinates are multiplied by the area's size; for example, (0.5, 0.25) in a
                // 300×150 area lands at (150, 37.5).
                foreach (var point in map.Points) line.Points.Add(new Point(point.X * width, point.Y * height));
                canvas.Children.Add(line);
                var size = look.MapMarkerSize;
                // Take(0) draws no cars when ShowMapCars is off. Otherwise it draws at most
                // MapMaxCars, leading positions first.
                foreach (var item in cars.Take(look.ShowMapCars ? look.MapMaxCars : 0))
                {
                    var at = map.At(item.LapDistance);
                    // The car passed to Create is marked in the accent colour.
                    var dot = new Ellipse { Width = size, Height = size, Fill = car?.CarIdx == item.CarIdx ? accent : muted };
                    // Subtracting half the marker size centres the dot on its point.
                    Canvas.SetLeft(dot, at.X * width - size / 2);
                    Canvas.SetTop(dot, at.Y * height - size / 2);
                    canvas.Children.Add(dot);
                    // An unknown label mode gives an empty label, and empty labels are skipped.
                    var label = look.MapLabels switch { "Number" => item.Number, "Position" => $"P{item.Position}", "Name" => NameOf(item.Driver, look.NameMode), _ => "" };
                    if (label.Length == 0) continue;
                    var tag = Label(look, label, text, 10);
                    // The label starts 2 pixels right of the dot.
                    Canvas.SetLeft(tag, at.X * width + size / 2 + 2);
                    Canvas.SetTop(tag, at.Y * height - size / 2);
                    canvas.Children.Add(tag);
                }
                return canvas;
            }
            case "Image":
                // For images, Subtitle holds the file path. ImageFit names a Stretch value such as
                // "Fill"; any other value gives Uniform.
                return new Image { Source = LoadImage(element.Subtitle), Stretch = Enum.TryParse<Stretch>(look.ImageFit, out var fit) ? fit : Stretch.Uniform, Margin = Pad(0, 0) };
            // With no snapshot, or with custom text, these kinds use the default body.
            case "Session Header" or "Race Info" or "Lap Counter" when snapshot is not null && !look.UseCustomText:
                // Lap Counter shows the remaining laps, for example "NOCH 5 RUNDEN", and the other
                // two show the track name. All three add session state and flags as the detail
                // line.
                return Lines(element.Kind == "Lap Counter"
                    ? $"NOCH {snapshot.SessionLapsRemaining} RUNDEN"
                    : snapshot.TrackName, $"{snapshot.SessionState} · {snapshot.SessionFlags}", "", Pad(8, 4));
            default:
                return Lines(element.Subtitle, "", look.ValueText, Pad(8, 4));
        }
    }

    /// <summary>
    /// The list widgets: the tower logo, a header with the leader's lap and the session clock, then
    /// one row per car with the shown columns in the saved order, widths shared over the rows.
    /// </summary>
    private static StackPanel Tower(BroadcastElement element, TimingTowerSettings tower, BroadcastWidgetSettings look, BroadcastTheme theme, RaceControlSnapshot? snapshot, List<RaceCarItem> cars, Brush text, Brush muted, Brush accent, Thickness margin)
    {
        var rows = new StackPanel { Margin = margin };
        // A shared size scope lets Auto columns with the same key take one width across all rows.
        Grid.SetIsSharedSizeScope(rows, true);
        // The leader is the first car by position, or null when there are no cars.
        var leader = cars.FirstOrDefault();
        if (LoadImage(tower.LogoPath) is { } logo) rows.Children.Add(new Image { Source = logo, Height = tower.LogoHeight, Stretch = Stretch.Uniform, Margin = new Thickness(0, 0, 0, 4) });
        if (tower.ShowHeader && snapshot is not null)
        {
            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            // Negative remaining time shows as 0:00:00; for example, 3725 s gives "1:02:05".
            if (tower.ShowClock) header.Children.Add(Docked(Label(look, TimeSpan.FromSeconds(Math.Max(0, snapshot.SessionTimeRemaining)).ToString(@"h\:mm\:ss"), text, tower.FontSize), Dock.Right));
            header.Children.Add(Label(look, $"RUNDE {leader?.Lap}", muted, tower.FontSize));
            rows.Children.Add(header);
        }
        var order = ColumnOrderOf(tower);
        var clear = Brushes.Transparent;
        RaceCarItem? ahead = null;
        // MaxRows caps the number of rows.
        foreach (var item in cars.Take(tower.MaxRows))
        {
            // Interval mode compares with the car in the previous row; otherwise every car is
            // compared with the leader. The first row is the leader, so ahead is already set when
            // the next row needs it.
            var reference = tower.GapMode == "Interval" ? ahead : leader;
            // The leader reads "LEADER" and a starting grid shows no gap. Other cars show the
            // difference, for example 12.34 s behind gives "+12.3", and a negative difference
            // shows as "+0.0".
            var gap = item == leader ? "LEADER" : element.Kind == "Starting Grid" ? "" : $"+{Math.Max(0, item.F2Time - (reference?.F2Time ?? 0)):0.0}";
            ahead = item;
            var row = new Grid { Height = tower.RowHeight, Margin = new Thickness(0, 0, 0, tower.RowSpacing) };
            foreach (var key in order)
            {
                // A cell exists only for a shown column. An unset ShowBadge counts as off and an
                // unset ShowGap as on, and a badge without a car logo gives no cell.
                FrameworkElement? cell = key switch
                {
                    "Position" when tower.ShowPosition => Cell(look, $"{item.Position}", BrushOf(tower.ClassColors ? item.ClassColor : "", BrushOf(tower.Accent, accent)), BrushOf(theme.AccentText, Brushes.White), tower.FontSize),
                    "Number" when tower.ShowNumber => Cell(look, $"#{item.Number}", BrushOf(tower.NumberBackground, clear), BrushOf(tower.NumberColor, text), tower.FontSize),
                    "Badge" when tower.ShowBadge ?? false => CarLogoProvider?.Invoke(item.CarModel) is { } badge ? new Image { Source = badge, Margin = new Thickness(2) } : null,
                    "Name" when tower.ShowName => Cell(look, NameOf(item.Driver, tower.NameMode == "Preset" ? look.NameMode : tower.NameMode), BrushOf(tower.NameBackground, clear), BrushOf(tower.TextColor, text), tower.FontSize),
                    "Class" when tower.ShowClass => Cell(look, item.CarClass, clear, muted, tower.FontSize),
                    "Gap" when tower.ShowGap ?? true => Cell(look, gap, BrushOf(tower.GapBackground, clear), BrushOf(tower.GapColor, muted), tower.FontSize),
                    "LastLap" when tower.ShowLastLap => Cell(look, RaceTimingService.FormatLapTime(item.LastLapTime), clear, muted, tower.FontSize),
                    "BestLap" when tower.ShowBestLap => Cell(look, RaceTimingService.FormatLapTime(item.BestLapTime), clear, muted, tower.FontSize),
                    "Pit" when tower.ShowPit => Cell(look, item.OnPitRoad ? "PIT" : "", clear, BrushOf(theme.Warn, Brushes.Orange), tower.FontSize),
                    _ => null
                };
                // Skipped columns add no column definition, so the column indices follow only the
                // shown cells.
                if (cell is null) continue;
                // Name takes its fixed width or the remaining space. Number and Gap are fixed when
                // a width is set, and all other columns size to their content.
                var width = key switch
                {
                    "Name" => tower.NameWidth > 0 ? new GridLength(tower.NameWidth) : new GridLength(1, GridUnitType.Star),
                    "Number" when tower.NumberWidth > 0 => new GridLength(tower.NumberWidth),
                    "Gap" when tower.GapWidth > 0 => new GridLength(tower.GapWidth),
                    _ => GridLength.Auto
                };
                // Only Auto columns join a shared group, named by their key; fixed and star
                // columns are not shared.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = width, SharedSizeGroup = width.IsAuto ? key : null });
                Grid.SetColumn(cell, row.ColumnDefinitions.Count - 1);
                row.Children.Add(cell);
            }
            // The row background is inserted at index 0 so it draws beneath the cells, and it
            // spans all columns, or at least one.
            var background = Outline(new Border { Background = BrushOf(tower.Background, clear) }, tower.Shape, tower.Slant, tower.CornerRadius, tower.RowHeight);
            Grid.SetColumnSpan(background, Math.Max(1, row.ColumnDefinitions.Count));
            row.Children.Insert(0, background);
            rows.Children.Add(row);
        }
        return rows;
    }

    private static Border Cell(BroadcastWidgetSettings look, string value, Brush background, Brush foreground, double size) =>
        new() { Background = background, Padding = new Thickness(4, 0, 4, 0), Child = Label(look, value, foreground, size) };

    /// <summary>A text in the element's font: the size times FontScale; family, style, weight and alignment where the editor sets them.</summary>
    private static TextBlock Label(BroadcastWidgetSettings look, string value, Brush brush, double size, FontWeight? weight = null)
    {
        // Sizes are scaled by FontScale, so 15 at 1.2 gives 18. Long text is cut with an ellipsis.
        var label = new TextBlock { Text = value, Foreground = brush, FontSize = size * look.FontScale, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        // "Preset" keeps the inherited font family.
        if (look.FontFamily != "Preset") label.FontFamily = new FontFamily(look.FontFamily);
        if (look.FontStyle == "Italic") label.FontStyle = FontStyles.Italic;
        // A "Preset" weight uses the caller's weight, or Normal when none was given. Any other
        // value is converted by name, such as "SemiBold".
        label.FontWeight = look.FontWeight == "Preset" ? weight ?? FontWeights.Normal : (FontWeight)new FontWeightConverter().ConvertFromString(look.FontWeight)!;
        // An unparsable alignment keeps the default.
        if (Enum.TryParse<TextAlignment>(look.TextAlignment, out var alignment)) label.TextAlignment = alignment;
        return label;
    }

    /// <summary>A driver's name by the name mode: "Last" the surname, "Short" the initial and surname, "Code" three letters of the surname; otherwise the whole name.</summary>
    private static string NameOf(string driver, string mode)
    {
        // With "Sam Sample", Last gives "Sample", Short gives "S. Sample" and Code gives "SAM". A
        // blank name is returned as it is, and Short with a single word returns the whole name.
        var parts = driver.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return driver;
        var last = parts[^1];
        return mode switch
        {
            "Last" => last,
            "Short" when parts.Length > 1 => $"{parts[0][0]}. {last}",
            "Code" => last[..Math.Min(3, last.Length)].ToUpperInvariant(),
            _ => driver
        };
    }

    /// <summary>The shape the editor chose: "Rounded" rounds the corners, "Slanted" leans the panel by slant pixels over its height; other values leave it square.</summary>
    private static Border Outline(Border border, string shape, double slant, double radius, double height)
    {
        if (shape == "Rounded") border.CornerRadius = new CornerRadius(radius);
        // With slant 20 and height 40, the panel skews by atan(0.5), about 26.6°, leaning left.
        // The margins of slant/2 keep the leaning edges inside, and the skew is applied around the
        // centre.
        if (shape == "Slanted" && height > 0)
        {
            border.Margin = new Thickness(slant / 2, 0, slant / 2, 0);
            border.RenderTransformOrigin = new Point(0.5, 0.5);
            border.RenderTransform = new SkewTransform(-Math.Atan(slant / height) * 180 / Math.PI, 0);
        }
        return border;
    }

    private static T Docked<T>(T child, Dock dock) where T : UIElement
    {
        // Returns the child so it can be docked and added in one expression.
        DockPanel.SetDock(child, dock);
        return child;
    }

    private static ImageSource? LoadImage(string path)
    {
        // A blank path or a missing file gives null.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad reads the file during EndInit so the file is not kept open. Freeze makes the
            // image usable from other threads, and any failure yields null.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(path);
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch { return null; }
    }

    private static Brush BrushOf(string? color, Brush fallback)
    {
        // Accepts what BrushConverter parses, such as "#FF0000" or "Red". Blank or malformed
        // values give the fallback.
        try { return string.IsNullOrWhiteSpace(color) ? fallback : (Brush)new BrushConverter().ConvertFromString(color)!; }
        catch (FormatException) { return fallback; }
    }
}
