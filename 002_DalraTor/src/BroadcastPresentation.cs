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
    public static Func<string?, ImageSource?>? CountryFlagProvider { get; set; }
    public static Func<string?, ImageSource?>? CarLogoProvider { get; set; }

    public static FrameworkElement Create(BroadcastElement element, BroadcastTheme theme, RaceControlSnapshot? snapshot, RaceTrackMap? map, RaceCarItem? car, bool editable)
    {
        var accent = BrushOf(string.IsNullOrWhiteSpace(element.Accent) ? theme.Accent : element.Accent, Brushes.Red);
        var text = BrushOf(theme.Text, Brushes.White);
        var muted = BrushOf(theme.Muted, Brushes.Gray);
        var content = new DockPanel { LastChildFill = true };
        if (!string.IsNullOrWhiteSpace(element.Title) && element.Kind != "Image")
        {
            var header = new Border { Background = accent, Padding = new Thickness(8, 2, 8, 2) };
            header.Child = new TextBlock { Text = element.Title, Foreground = BrushOf(theme.AccentText, Brushes.White), FontWeight = FontWeights.Bold, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis };
            DockPanel.SetDock(header, Dock.Top);
            content.Children.Add(header);
        }
        content.Children.Add(Body(element, snapshot, map, car, text, muted, accent));
        var root = new Grid { Width = element.Width, Height = element.Height, Tag = element, ClipToBounds = true };
        root.Children.Add(new Border
        {
            Background = element.Kind == "Image" ? Brushes.Transparent : BrushOf(theme.Panel, Brushes.Black),
            Opacity = element.Appearance?.BackgroundOpacity ?? 1d
        });
        root.Children.Add(content);
        if (editable)
        {
            root.Children.Add(new Border { BorderBrush = accent, BorderThickness = new Thickness(1), IsHitTestVisible = false });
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
            root.Opacity = element.Appearance?.Opacity ?? 1d;
            if (!element.Visible) root.Visibility = Visibility.Collapsed;
        }
        Canvas.SetLeft(root, element.X);
        Canvas.SetTop(root, element.Y);
        return root;
    }

    private static UIElement Body(BroadcastElement element, RaceControlSnapshot? snapshot, RaceTrackMap? map, RaceCarItem? car, Brush text, Brush muted, Brush accent)
    {
        var cars = snapshot?.Cars.Where(item => item.Position > 0).OrderBy(item => item.Position).ToList() ?? [];
        switch (element.Kind)
        {
            case "Timing Tower" or "Starting Grid" or "Results":
            {
                var rows = new StackPanel { Margin = new Thickness(4) };
                var maxRows = element.Tower?.MaxRows ?? 32;
                var leader = cars.FirstOrDefault();
                foreach (var item in cars.Take(maxRows))
                {
                    var row = new DockPanel { Margin = new Thickness(0, 0, 0, element.Tower?.RowSpacing ?? 1) };
                    var gap = item == leader ? "LEADER" : element.Kind == "Starting Grid" ? "" : $"+{Math.Max(0, item.F2Time - (leader?.F2Time ?? 0)):0.0}";
                    var gapText = new TextBlock { Text = gap, Foreground = muted, Margin = new Thickness(6, 0, 0, 0) };
                    DockPanel.SetDock(gapText, Dock.Right);
                    row.Children.Add(gapText);
                    row.Children.Add(new TextBlock { Text = $"{item.Position,2}  #{item.Number}  {item.Driver}", Foreground = text, FontSize = element.Tower?.FontSize ?? 14, TextTrimming = TextTrimming.CharacterEllipsis });
                    rows.Children.Add(row);
                }
                return rows;
            }
            case "Driver Card":
            {
                var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6) };
                if (CountryFlagProvider?.Invoke(car?.Country) is { } flag) panel.Children.Add(new Image { Source = flag, Height = 20, Margin = new Thickness(0, 0, 6, 0) });
                if (CarLogoProvider?.Invoke(car?.CarModel) is { } logo) panel.Children.Add(new Image { Source = logo, Height = 24, Margin = new Thickness(0, 0, 6, 0) });
                panel.Children.Add(new TextBlock
                {
                    Text = car is null ? element.Subtitle : $"#{car.Number} {car.Driver}\n{car.TeamName} · P{car.Position}",
                    Foreground = text, FontSize = 15, VerticalAlignment = VerticalAlignment.Center
                });
                return panel;
            }
            case "Track Map" when map is { Points.Count: > 1 }:
            {
                var canvas = new Canvas { Margin = new Thickness(6) };
                var width = Math.Max(1, element.Width - 12);
                var height = Math.Max(1, element.Height - 36);
                var line = new Polyline { Stroke = text, StrokeThickness = 3 };
                foreach (var point in map.Points) line.Points.Add(new Point(point.X * width, point.Y * height));
                canvas.Children.Add(line);
                foreach (var item in cars)
                {
                    var at = map.At(item.LapDistance);
                    var dot = new Ellipse { Width = 8, Height = 8, Fill = car?.CarIdx == item.CarIdx ? accent : muted };
                    Canvas.SetLeft(dot, at.X * width - 4);
                    Canvas.SetTop(dot, at.Y * height - 4);
                    canvas.Children.Add(dot);
                }
                return canvas;
            }
            case "Image":
                return new Image { Source = LoadImage(element.Subtitle), Stretch = Stretch.Uniform };
            case "Session Header" or "Race Info" or "Lap Counter" when snapshot is not null:
                return Lines(text, muted, element.Kind == "Lap Counter"
                    ? $"NOCH {snapshot.SessionLapsRemaining} RUNDEN"
                    : snapshot.TrackName, $"{snapshot.SessionState} · {snapshot.SessionFlags}");
            default:
                return Lines(text, muted, element.Subtitle, "");
        }
    }

    private static StackPanel Lines(Brush text, Brush muted, string first, string second)
    {
        var panel = new StackPanel { Margin = new Thickness(8, 4, 8, 4) };
        panel.Children.Add(new TextBlock { Text = first, Foreground = text, FontSize = 15, TextWrapping = TextWrapping.Wrap });
        if (second.Length > 0) panel.Children.Add(new TextBlock { Text = second, Foreground = muted, FontSize = 12 });
        return panel;
    }

    private static ImageSource? LoadImage(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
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
        try { return string.IsNullOrWhiteSpace(color) ? fallback : (Brush)new BrushConverter().ConvertFromString(color)!; }
        catch (FormatException) { return fallback; }
    }
}
