/*
 * Shows a window where the user picks a recorded lap session and sees its laps in a read-only
 * table. Up to 200 of the newest JSON files in the given folder are read into Archive records, and
 * each non-empty archive becomes a SessionItem in the combo box. Choosing an item rebuilds the
 * table rows from that archive, with deltas measured against the session's best clean lap. The
 * selection handler is wired before the files load, so selecting the first item at the end fills
 * the table straight away.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BridaLor.Services;
using BridaLor.Vision.Driver;

namespace BridaLor.Vision.Overlay;

public sealed class DriverLapHistoryWindow : Window
{
    /// <summary>
    /// Deserialized directly from each archive file, so the JSON property names must match
    /// TrackName and Laps (System.Text.Json matches names case-sensitively by default); a missing
    /// Laps array comes back as null and is skipped during loading.
    /// </summary>
    private sealed record Archive(string TrackName, DriverLap[] Laps);
    private sealed record SessionItem(string Label, Archive Data)
    {
        /// <summary>
        /// The combo box has no item template or display path, so it shows each entry through
        /// ToString, meaning the label built during loading.
        /// </summary>
        public override string ToString() => Label;
    }

    public DriverLapHistoryWindow(string folder)
    {
        // Any language other than "en" gets the German texts.
        var en = LocalizationService.CurrentLanguage == "en";
        Title = en ? "Vision · Recorded laps" : "Vision · Aufgezeichnete Runden";
        Width = 760; Height = 560; MinWidth = 530; MinHeight = 340;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(22, 22, 22));
        Foreground = Brushes.White;
        var grid = new Grid { Margin = new Thickness(18) };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var chooser = new ComboBox { Margin = new Thickness(0, 0, 0, 14), Foreground = Brushes.White, Background = new SolidColorBrush(Color.FromRgb(37, 37, 37)), BorderBrush = Brushes.DimGray, MinHeight = 32 };
        // If the app defines a theme style for ComboBox, it replaces the colours set above.
        if (TryFindResource(typeof(ComboBox)) is Style themedCombo) chooser.Style = themedCombo;
        var table = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, CanUserDeleteRows = false, CanUserReorderColumns = true, EnableRowVirtualization = true, RowBackground = new SolidColorBrush(Color.FromRgb(28, 28, 28)), AlternatingRowBackground = new SolidColorBrush(Color.FromRgb(34, 34, 34)), Background = Background, Foreground = Brushes.White, BorderBrush = Brushes.DimGray, GridLinesVisibility = DataGridGridLinesVisibility.None, HeadersVisibility = DataGridHeadersVisibility.Column, RowHeight = 30, FontSize = 13 };
        table.ColumnHeaderStyle = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader))
        {
            Setters =
            {
                new Setter(BackgroundProperty, new SolidColorBrush(Color.FromRgb(44, 44, 44))),
                new Setter(ForegroundProperty, Brushes.Silver),
                new Setter(PaddingProperty, new Thickness(8))
            }
        };
        // Each pair links a header to a binding path, and every path must name a property of the
        // row objects built in the selection handler, or that column stays blank.
        foreach (var (header, path) in new[] {
            (en ? "Lap" : "Runde", "Lap"), (en ? "Time" : "Zeit", "Time"), ("Δ Best", "Delta"),
            (en ? "Fuel · L" : "Sprit · L", "Fuel"), ("Status", "Status")
        })
            table.Columns.Add(new DataGridTextColumn
            {
                Header = header,
                Binding = new System.Windows.Data.Binding(path),
                Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                ElementStyle = new Style(typeof(System.Windows.Controls.TextBlock))
                {
                    Setters =
                    {
                        new Setter(System.Windows.FrameworkElement.MarginProperty, new Thickness(8, 0, 4, 0)),
                        new Setter(System.Windows.FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center)
                    }
                }
            });
        Grid.SetRow(table, 1);
        var hint = new System.Windows.Controls.TextBlock { Text = en ? "Local recording · only laps recorded by Control are available." : "Eigene Aufzeichnung · verfügbar sind die von Control aufgezeichneten Runden.", Foreground = Brushes.Silver, Margin = new Thickness(0, 12, 0, 0), TextWrapping = TextWrapping.Wrap, FontSize = 11 };
        Grid.SetRow(hint, 2);
        grid.Children.Add(chooser); grid.Children.Add(table); grid.Children.Add(hint);
        Content = grid;
        chooser.SelectionChanged += (_, _) =>
        {
            if (chooser.SelectedItem is not SessionItem item) return;
            // Only valid, non-estimated laps count toward the best time; with none of them,
            // DefaultIfEmpty makes best 0 and every delta shows "—".
            var best = item.Data.Laps.Where(l => l.Valid && !l.Estimated).Select(l => l.Seconds).DefaultIfEmpty(0).Min();
            // Rows run newest lap first; for example, with a best of 90.500 s a valid 91.234 s lap
            // shows "+0.734", and estimated lap times get a "~" prefix.
            table.ItemsSource = item.Data.Laps.OrderByDescending(l => l.Number).Select(l => new
            {
                Lap = l.Number,
                Time = (l.Estimated ? "~" : "") + DriverWidgetSurface.Time(l.Seconds),
                Delta = l.Valid && best > 0 ? $"+{l.Seconds - best:0.000}" : "—",
                Fuel = l.FuelUsed is { } fuel ? $"{fuel:0.00}" : "—",
                Status = l.Valid ? (en ? "Valid" : "Gültig") : l.Reason == "pit" ? "Pit" : l.Reason is "partial" or "gap" ? (en ? "Partial" : "Unvollständig") : (en ? "Invalid" : "Ungültig")
            }).ToArray();
        };
        // Files are read newest first, so the combo box lists sessions newest first.
        if (Directory.Exists(folder))
            foreach (var file in new DirectoryInfo(folder).EnumerateFiles("*.json")
                         .OrderByDescending(f => f.LastWriteTimeUtc).Take(200))
                try
                {
                    // Files over 4,000,000 bytes are skipped without being read.
                    if (file.Length > 4_000_000) continue;
                    var archive = JsonSerializer.Deserialize<Archive>(File.ReadAllText(file.FullName));
                    if (archive?.Laps is not { Length: > 0 }) continue;
                    chooser.Items.Add(new SessionItem($"{file.LastWriteTime:g} · {archive.TrackName} · {archive.Laps.Length} {(en ? "laps" : "Runden")}", archive));
                }
                catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
                {
                    DebugLogger.Log("Vision lap archive unavailable: " + ex.Message);
                }
        // Setting the index raises SelectionChanged, which fills the table; with no sessions, the
        // hint is replaced by an empty-state message.
        if (chooser.Items.Count > 0) chooser.SelectedIndex = 0;
        else hint.Text = en ? "No completed laps recorded yet." : "Noch keine abgeschlossenen Runden aufgezeichnet.";
    }
}
