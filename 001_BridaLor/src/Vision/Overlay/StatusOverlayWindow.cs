/*
 * Draws a borderless, transparent, topmost status card for one widget kind and fills it from
 * telemetry. The constructor builds a fixed tree: a card border around a two-column grid with an
 * accent strip and a text stack, plus a progress track only for the incident bar. ApplySettings
 * restyles that tree from the widget's theme and passes brushes to the shape editor. SetEditMode
 * enables dragging and BoundsChanged reports. Update chooses the incident or rejoin layout on each
 * frame and stores a progress fraction that UpdateBarWidth turns into a bar width.
 */
namespace BridaLor.Vision.Overlay;

using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using WpfBorder = System.Windows.Controls.Border;
using WpfPanel = System.Windows.Controls.StackPanel;
using WpfTextBlock = System.Windows.Controls.TextBlock;

internal sealed class StatusOverlayWindow : Window
{
    private readonly System.Windows.Controls.Border _card;
    private readonly System.Windows.Controls.Border _accentBar;
    private readonly VisionWindowShapeEditor _shapeEditor;
    private readonly WpfTextBlock _title;
    private readonly WpfTextBlock _value;
    private readonly WpfTextBlock _detail;
    private readonly System.Windows.Controls.Grid _barTrack;
    private readonly WpfBorder _bar;
    /// <summary>
    /// Gates dragging and BoundsChanged reports, and keeps the rejoin card visible when its show
    /// condition is false.
    /// </summary>
    private bool _editMode;
    /// <summary>
    /// Fraction from 0 to 1 of the incident limit used. It is stored so that UpdateBarWidth can
    /// recompute the bar after a resize.
    /// </summary>
    private double _progress;

    public VisionWidgetKind Kind { get; }
    public event System.Action<VisionWidgetKind>? BoundsChanged;

    public StatusOverlayWindow(VisionWidgetKind kind)
    {
        Kind = kind;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;
        MinWidth = 250;
        MinHeight = 72;

        _title = new System.Windows.Controls.TextBlock { FontSize = 11, FontWeight = System.Windows.FontWeights.Bold, Visibility = System.Windows.Visibility.Collapsed };
        _value = new System.Windows.Controls.TextBlock { FontSize = 22, FontWeight = System.Windows.FontWeights.Bold, Margin = new Thickness(0, 4, 0, 2) };
        _detail = new System.Windows.Controls.TextBlock { FontSize = 10, TextTrimming = TextTrimming.CharacterEllipsis };
        _bar = new System.Windows.Controls.Border { Height = 7, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, CornerRadius = new CornerRadius(4) };
        _barTrack = new System.Windows.Controls.Grid { Height = 7, Margin = new Thickness(0, 8, 0, 0), Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(45, 255, 255, 255)) };
        _barTrack.Children.Add(_bar);

        var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(14, 10, 14, 10) };
        panel.Children.Add(_title); panel.Children.Add(_value); panel.Children.Add(_detail);
        // Only the incident bar attaches the track. For other kinds _barTrack is never laid out,
        // so its ActualWidth stays 0.
        if (kind == VisionWidgetKind.IncidentBar) panel.Children.Add(_barTrack);

        var shell = new System.Windows.Controls.Grid();
        shell.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(4) });
        shell.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
        _accentBar = new System.Windows.Controls.Border { Width = 4, Height = 34, VerticalAlignment = System.Windows.VerticalAlignment.Top, Margin = new Thickness(0, 10, 0, 0), CornerRadius = new CornerRadius(0, 2, 2, 0) };
        shell.Children.Add(_accentBar);
        System.Windows.Controls.Grid.SetColumn(panel, 1);
        shell.Children.Add(panel);

        _card = new System.Windows.Controls.Border { CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1), ClipToBounds = true, Child = shell };
        Content = _card;
        _shapeEditor = new VisionWindowShapeEditor(this, _card, shell, kind);
        SizeChanged += (_, _) => UpdateBarWidth();
        // Moves are reported only while editing, so moves outside edit mode do not raise
        // BoundsChanged.
        LocationChanged += (_, _) => { if (_editMode) BoundsChanged?.Invoke(Kind); };
        // DragMove throws if the left button is no longer down when it runs. The empty catch
        // swallows that case.
        _card.MouseLeftButtonDown += (_, e) => { if (_editMode && e.ButtonState == MouseButtonState.Pressed) { try { DragMove(); } catch { } } };
    }

    public void ApplySettings(VisionSettings settings)
    {
        var theme = settings.GetThemeForWidget(Kind);
        var w = settings.GetWidget(Kind);
        // Theme opacity scales only the background's alpha, so the text stays fully opaque.
        _card.Background = Brush(theme.BackgroundColor, "#E612151B", theme.Opacity);
        // The border colour's alpha is scaled to 35 percent.
        _card.BorderBrush = Brush(theme.MutedTextColor, "#594C5868", 0.35);
        _card.BorderThickness = w.ShowBorder ? new Thickness(theme.BorderThickness) : new Thickness(0);
        _card.CornerRadius = new CornerRadius(theme.CornerRadius);
        _title.Foreground = Brush(theme.MutedTextColor, "#FFA2AAB8"); _value.Foreground = Brush(theme.TextColor, "#FFF7F8FA"); _detail.Foreground = Brush(theme.MutedTextColor, "#FFA2AAB8");
        _bar.Background = Brush(theme.AccentColor, "#FFFF3D2E"); _accentBar.Background = Brush(theme.AccentColor, "#FFFF3D2E");
        _shapeEditor.Apply(w, _card.BorderBrush, w.ShowBorder ? theme.BorderThickness : 0, _accentBar.Background);
        FontFamily = VisionFontCatalog.Create(theme.FontFamily);
        // LayoutTransform scales both axes of the card by the same clamped factor, so the card's
        // measured size grows with the content.
        _card.LayoutTransform = new System.Windows.Media.ScaleTransform(Math.Clamp(theme.FontScale, 0.5, 2.5), Math.Clamp(theme.FontScale, 0.5, 2.5));
    }
    public void SetEditMode(bool enabled)
    {
        _editMode = enabled;
        _shapeEditor.SetEditMode(enabled);
        // Sample text lets the normally hidden rejoin card be shown and positioned. Leaving edit
        // mode does not hide it here; the next Update does that if its condition is false.
        if (enabled && Kind == VisionWidgetKind.RejoinHelper)
        {
            _title.Text = "REJOIN HELPER · EDIT"; _value.Text = "CLEAR · 6.2 s"; _detail.Text = BridaLor.Services.LocalizationService.CurrentLanguage == "en" ? "Appears automatically beside the track" : "Erscheint automatisch neben der Strecke"; Show();
        }
    }
    /// <summary>
    /// The overlay is topmost only while the host application is not active.
    /// </summary>
    public void SetHostApplicationActive(bool active) => Topmost = !active;
    public void Update(Telemetry.VisionTelemetryFrame frame, Telemetry.VisionSessionSnapshot session, Relative.RelativeSnapshot relative)
    {
        if (Kind == VisionWidgetKind.IncidentBar)
        {
            // Negative counts or limits are treated as 0. A limit of 0 means no limit.
            var count = Math.Max(0, frame.PlayerIncidentCount); var limit = Math.Max(0, session.IncidentLimit);
            _title.Text = "INCIDENT BAR"; _value.Text = limit > 0 ? $"{count}x / {limit}x" : $"{count}x"; _detail.Text = limit > 0 ? $"{Math.Max(0, limit - count)} Incidents bis DSQ" : "Kein Incident-Limit";
            // For example, 3 incidents with a limit of 17 gives 3/17 ≈ 0.18 and "14 Incidents bis
            // DSQ". Counts above the limit clamp to 1 and show 0 remaining.
            _progress = limit > 0 ? Math.Clamp(count / (double)limit, 0, 1) : 0; UpdateBarWidth(); return;
        }
        // The card shows only when connected, off pit road, with track location 0 and speed below
        // 18 m/s. Edit mode also keeps it shown.
        var pitOrPit = frame.IsConnected && !frame.PlayerOnPitRoad && frame.PlayerTrackLocation == 0 && frame.SpeedMetersPerSecond < 18f;
        if (!pitOrPit && !_editMode) { Hide(); return; }
        // Takes the car with the smallest positive gap. The player and cars with a gap of 0 or
        // less are skipped.
        var nearest = relative.Entries.Where(entry => !entry.IsPlayer && entry.GapSeconds > 0).OrderBy(entry => entry.GapSeconds).FirstOrDefault();
        // With no such car the gap defaults to 99, which falls into CLEAR.
        var gap = nearest?.GapSeconds ?? 99;
        // A gap of 8 s or more shows CLEAR, 4 to under 8 s shows WAIT, and less shows DANGER. For
        // example, 5.1 s gives WAIT in gold.
        _title.Text = "REJOIN HELPER"; _value.Text = gap >= 8 ? "CLEAR" : gap >= 4 ? "WAIT" : "DANGER"; _value.Foreground = gap >= 8 ? System.Windows.Media.Brushes.LimeGreen : gap >= 4 ? System.Windows.Media.Brushes.Gold : System.Windows.Media.Brushes.OrangeRed;
        _detail.Text = nearest == null ? "Kein Fahrzeug von hinten" : $"{nearest.DriverName} · {gap:0.0} s von hinten";
        if (!IsVisible) Show();
    }
    /// <summary>
    /// For example, a 200 px track at progress 0.25 gives a 50 px bar.
    /// </summary>
    private void UpdateBarWidth() => _bar.Width = Math.Max(0, _barTrack.ActualWidth * _progress);
    private static System.Windows.Media.SolidColorBrush Brush(string value, string fallback, double opacity = 1)
    {
        // If the theme value fails to parse, the fallback string is used instead. The fallback
        // must parse, or this throws.
        System.Windows.Media.Color color; try { color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(value); } catch { color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(fallback); }
        // Scales the parsed alpha, for example 230 × 0.35 = 80.5, which the byte cast truncates to
        // 80.
        color.A = (byte)Math.Clamp(color.A * opacity, 0, 255); return new System.Windows.Media.SolidColorBrush(color);
    }
}
