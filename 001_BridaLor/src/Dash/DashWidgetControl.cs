/*
 * Renders one dashboard widget as a WPF Border placed on a parent Canvas, taking its position,
 * size, colors and behavior from a DashWidgetDefinition. The constructor builds a two-row grid
 * with the title in the top row. The second row stacks the value text, progress bar, track-map
 * canvas, radar canvas and chat list on top of each other, and the widget's Kind decides which of
 * them are visible. UpdateStyle reapplies layout and colors whenever the definition raises
 * PropertyChanged, while UpdateTelemetry, UpdateTrackMap and UpdateChat rebuild the content from
 * their snapshots; the last two return at once unless Kind matches. All colors arrive as strings
 * and go through Brush, which falls back to a fixed brush when parsing fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Resources;
using System.Windows.Shapes;
using BridaLor.Vision.Chat;
using BridaLor.Vision.TrackMap;

namespace BridaLor.Dash;

/// <summary>
/// Placement uses the Canvas.Left and Canvas.Top attached properties, so X and Y only take effect
/// when the parent panel is a Canvas.
/// </summary>
public sealed class DashWidgetControl : Border
{
    /// <summary>
    /// Settings are read from the definition on every call rather than copied, so an edit to it
    /// shows on the next style or telemetry update.
    /// </summary>
    private readonly DashWidgetDefinition _definition;
    private readonly TextBlock _title = new();
    private readonly TextBlock _value = new();
    private readonly ProgressBar _bar = new();
    /// <summary>
    /// The map, radar and chat parts share grid row 1 with the value text and bar; each update
    /// method sets their Visibility so only the parts for the current Kind are shown.
    /// </summary>
    private readonly Canvas _map = new();
    private readonly Canvas _radar = new();
    private readonly StackPanel _chatMessages = new();
    private readonly ScrollViewer _chatScroll = new();
    public DashWidgetDefinition Definition => _definition;

    public DashWidgetControl(DashWidgetDefinition definition)
    {
        _definition = definition;
        Width = definition.Width;
        Height = definition.Height;
        Canvas.SetLeft(this, definition.X);
        Canvas.SetTop(this, definition.Y);
        UpdateStyle();
        // Row 0 sizes to the title, and the star-sized row 1 takes the remaining height for
        // whichever content part is visible.
        var grid = new Grid { Margin = new Thickness(10, 7, 10, 7) };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition());
        _title.FontSize = 10;
        _title.FontWeight = FontWeights.SemiBold;
        // A resource reference is resolved dynamically, so the font follows the "OxaniumFont"
        // resource if it is defined or replaced later, and the default font stays in use while it
        // is missing.
        _title.SetResourceReference(TextBlock.FontFamilyProperty, "OxaniumFont");
        grid.Children.Add(_title);
        _value.HorizontalAlignment = HorizontalAlignment.Center;
        _value.VerticalAlignment = VerticalAlignment.Center;
        _value.TextAlignment = TextAlignment.Center;
        _value.TextWrapping = TextWrapping.Wrap;
        _value.FontWeight = FontWeights.SemiBold;
        _value.SetResourceReference(TextBlock.FontFamilyProperty, "OxaniumFont");
        Grid.SetRow(_value, 1);
        grid.Children.Add(_value);
        _bar.Minimum = 0;
        _bar.Maximum = 100;
        _bar.Height = 8;
        // Bottom alignment with a small margin puts the bar under the centered value text in the
        // same row.
        _bar.VerticalAlignment = VerticalAlignment.Bottom;
        _bar.Margin = new Thickness(0, 0, 0, 3);
        Grid.SetRow(_bar, 1);
        grid.Children.Add(_bar);
        _map.Visibility = Visibility.Collapsed;
        Grid.SetRow(_map, 1);
        grid.Children.Add(_map);
        _radar.Visibility = Visibility.Collapsed;
        Grid.SetRow(_radar, 1);
        grid.Children.Add(_radar);
        _chatScroll.Content = _chatMessages;
        // Hidden, unlike Disabled, still allows vertical scrolling, so ScrollToEnd in UpdateChat
        // works without a visible bar; disabling horizontal scrolling limits content to the
        // viewport width so chat rows wrap.
        _chatScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
        _chatScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        _chatScroll.Visibility = Visibility.Collapsed;
        Grid.SetRow(_chatScroll, 1);
        grid.Children.Add(_chatScroll);
        Child = grid;
        // Any property change on the definition reruns all of UpdateStyle, which also moves and
        // resizes the control on its Canvas.
        definition.PropertyChanged += (_, __) => UpdateStyle();
        // Renders the placeholder or zero text from a default snapshot so the widget shows
        // something before the first telemetry arrives.
        UpdateTelemetry(default);
    }

    public void UpdateStyle()
    {
        Width = _definition.Width;
        Height = _definition.Height;
        Canvas.SetLeft(this, _definition.X);
        Canvas.SetTop(this, _definition.Y);
        Opacity = _definition.Opacity;
        // With the border ring on, a full ring in RingColor and RingCornerRadius is drawn;
        // otherwise only a 3-pixel accent stripe on the left edge appears.
        CornerRadius = new CornerRadius(_definition.UseBorderRing ? _definition.RingCornerRadius : _definition.CornerRadius);
        Background = _definition.ShowBackground
            ? Brush(_definition.Background, Brushes.Black)
            : Brushes.Transparent;
        BorderBrush = Brush(_definition.UseBorderRing ? _definition.RingColor : _definition.Accent, Brushes.Red);
        BorderThickness = _definition.UseBorderRing ? new Thickness(_definition.RingThickness) : new Thickness(3, 0, 0, 0);
        _title.Text = _definition.Title;
        _title.Foreground = Brush(_definition.Accent, Brushes.Red);
        _value.Foreground = Brush(_definition.Foreground, Brushes.White);
        // Lap times scale with width so their fixed text columns fit: a 300-wide widget gives (300
        // - 22) / 13.5 ≈ 20.6, which is then capped at the configured FontSize and never drops
        // below 9. Other kinds scale with 85% of the height, with a floor of 11.
        _value.FontSize = _definition.Kind == DashWidgetKind.LapTimes
            ? Math.Min(_definition.FontSize, Math.Max(9, (Width - 22) / 13.5))
            : Math.Min(_definition.FontSize, Math.Max(11, Height * .85));
        _bar.Foreground = Brush(_definition.Accent, Brushes.Red);
    }

    /// <summary>
    /// Called for each telemetry snapshot. It first resets the shared visibility and background,
    /// then picks the text for the Kind, then applies the per-kind layout, flag colors and radar
    /// drawing.
    /// </summary>
    public void UpdateTelemetry(DashTelemetrySnapshot s)
    {
        // The bar, map and radar start hidden on every call; the Rpm branch and DrawRadar turn on
        // only what they need.
        _bar.Visibility = Visibility.Collapsed;
        _map.Visibility = Visibility.Collapsed;
        _radar.Visibility = Visibility.Collapsed;
        // The background is re-derived from the definition here, and for Flags it is overwritten
        // afterwards by ApplyFlagStyle.
        Background = _definition.ShowBackground
            ? Brush(_definition.Background, Brushes.Black)
            : Brushes.Transparent;
        _chatScroll.Visibility = _definition.Kind == DashWidgetKind.Chat ? Visibility.Visible : Visibility.Collapsed;
        _value.Visibility = _definition.Kind == DashWidgetKind.Chat ? Visibility.Collapsed : Visibility.Visible;
        // A few results, traced through the formats: gear -1 gives "R" and 0 gives "N"; a delta of
        // 0.25 gives "+0.250", -0.1 gives "-0.100" and 0 gives "0.000". Apart from gear, numbers
        // use the current culture's decimal separator. Radar shows no text, and any Kind without a
        // case shows a dash.
        _value.Text = _definition.Kind switch
        {
            DashWidgetKind.Gear => s.Gear < 0 ? "R" : s.Gear == 0 ? "N" : s.Gear.ToString(CultureInfo.InvariantCulture),
            DashWidgetKind.Rpm => $"{s.Rpm:0} RPM",
            DashWidgetKind.Speed => $"{s.SpeedKmh:0} KM/H",
            DashWidgetKind.Delta => $"{s.DeltaSeconds:+0.000;-0.000;0.000}",
            DashWidgetKind.Fuel => _definition.FuelDisplayUnit == DashFuelDisplayUnit.Liters
                ? $"{s.FuelLiters:0.0} L"
                : $"{s.FuelPercent:0.0} %",
            DashWidgetKind.LapTimes => $"CURRENT  {Time(s.CurrentLapSeconds)}\nBEST       {Time(s.BestLapSeconds)}\nDELTA      {s.DeltaSeconds:+0.000;-0.000;0.000}",
            DashWidgetKind.Position => $"P{s.Position}",
            DashWidgetKind.Session => $"{(s.IsConnected ? s.SessionType : "OFFLINE TESTING")} · L{s.Lap}",
            DashWidgetKind.Flags => FlagInfo(s).Label,
            DashWidgetKind.Tires => $"{TireValue(s.LeftFrontTireTemperature)}  {TireValue(s.RightFrontTireTemperature)}\n{TireValue(s.LeftRearTireTemperature)}  {TireValue(s.RightRearTireTemperature)}",
            DashWidgetKind.Brakes => $"{s.BrakeBias:0.0} %",
            DashWidgetKind.Controls => $"TC {AidValue(s.TractionControl)}\nABS {AidValue(s.AbsSetting)}",
            DashWidgetKind.TractionControl => AidValue(s.TractionControl),
            DashWidgetKind.Abs => AidValue(s.AbsSetting),
            DashWidgetKind.Incidents => $"{s.Incidents}x",
            DashWidgetKind.Radar => string.Empty,
            DashWidgetKind.Chat => "Twitch + YouTube\nChat widget ready",
            DashWidgetKind.Clock => FormatClock(s),
            DashWidgetKind.TrackMap => string.IsNullOrWhiteSpace(s.TrackName) ? "TRACK MAP READY" : s.TrackName,
            _ => "—"
        };
        // No wrapping for lap times keeps the three padded lines from being broken in the middle
        // of a column; every other kind may wrap.
        _value.TextWrapping = _definition.Kind == DashWidgetKind.LapTimes ? TextWrapping.NoWrap : TextWrapping.Wrap;
        if (_definition.Kind == DashWidgetKind.LapTimes)
        {
            // Keep the fixed lap column within the widget, independent from the rest of the dash.
            _value.FontSize = Math.Min(_definition.FontSize, Math.Max(9, (_definition.Width - 22) / 13.5));
        }
        if (_definition.Kind == DashWidgetKind.Rpm)
        {
            _bar.Visibility = Visibility.Visible;
            // The bar's full scale prefers the shift-blink RPM, then the redline, then at least
            // 9000. For example, 7200 RPM with no blink value and a 8000 redline fills 90%, and
            // the clamp keeps over-rev readings at 100.
            var max = s.ShiftBlinkRpm > 0 ? s.ShiftBlinkRpm : s.RedlineRpm > 0 ? s.RedlineRpm : Math.Max(9000, s.Rpm + 500);
            _bar.Value = Math.Clamp(s.Rpm / max * 100, 0, 100);
            _bar.Foreground = RpmBrush(s);
            // For Rpm the text moves up into the title row, right-aligned at 42% of the height,
            // leaving row 1 to the bar.
            Grid.SetRow(_value, 0);
            _value.FontSize = Math.Min(_definition.FontSize, Math.Max(11, Height * .42));
            _value.VerticalAlignment = VerticalAlignment.Center;
            _value.HorizontalAlignment = HorizontalAlignment.Right;
            _value.Margin = new Thickness(0);
        }
        else
        {
            // Other kinds restore the centered value in row 1, so the layout does not depend on
            // settings from an earlier call.
            Grid.SetRow(_value, 1);
            _value.VerticalAlignment = VerticalAlignment.Center;
            _value.HorizontalAlignment = HorizontalAlignment.Center;
            _value.Margin = new Thickness(0);
        }
        // Flag styling runs last so its colors replace the background reset above for this update.
        if (_definition.Kind == DashWidgetKind.Flags) ApplyFlagStyle(s);
        if (_definition.Kind == DashWidgetKind.Radar) DrawRadar(s.CarLeftRight);
    }

    /// <summary>
    /// The radar state maps as follows: 1 is clear; 2, 4 and 5 mark the left side; 3, 4 and 6 mark
    /// the right side; 5 and 6 add a second car on their side. Any other value shows "RADAR OFF".
    /// </summary>
    private void DrawRadar(int state)
    {
        _value.Visibility = Visibility.Collapsed;
        _radar.Visibility = Visibility.Visible;
        _radar.Children.Clear();

        // The canvas is inset from the widget with minimum sizes. For example, a 200 by 150 widget
        // gives a 178 by 116 canvas with cx = 89, a car 28.48 wide (16% of the width, clamped to
        // 14..36) and 63.8 high (55% of the height, clamped to 24..72).
        var width = Math.Max(40, _definition.Width - 22);
        var height = Math.Max(30, _definition.Height - 34);
        _radar.Width = width;
        _radar.Height = height;

        var cx = width / 2;
        var carWidth = Math.Clamp(width * .16, 14, 36);
        var carHeight = Math.Clamp(height * .55, 24, 72);

        // The car is a vertically centered trapezoid whose top edge is 70% of its bottom width.
        var car = new Polygon
        {
            Points = new PointCollection
            {
                new Point(cx - carWidth * .35, (height - carHeight) / 2),
                new Point(cx + carWidth * .35, (height - carHeight) / 2),
                new Point(cx + carWidth / 2, (height + carHeight) / 2),
                new Point(cx - carWidth / 2, (height + carHeight) / 2)
            },
            Fill = Brush(_definition.Foreground, Brushes.White),
            Stroke = Brush(_definition.Accent, Brushes.Red),
            StrokeThickness = 1.5
        };
        _radar.Children.Add(car);

        var leftHit = state is 2 or 4 or 5;
        var rightHit = state is 3 or 4 or 6;
        var twoLeft = state == 5;
        var twoRight = state == 6;

        // Each zone is centered 13 pixels outside the car's side at mid-height and is 78% of the
        // car's height; with the example above, the left zone sits at x = 89 - 14.24 - 13 = 61.76.
        if (leftHit)
            AddRadarZone(cx - carWidth / 2 - 13, height / 2, carHeight * .78, twoLeft, left: true);

        if (rightHit)
            AddRadarZone(cx + carWidth / 2 + 13, height / 2, carHeight * .78, twoRight, left: false);

        // A text label is drawn only when neither side is marked.
        if (!leftHit && !rightHit)
        {
            var clear = new TextBlock
            {
                Text = state == 1 ? "CLEAR" : "RADAR OFF",
                Foreground = state == 1 ? Brushes.LightGreen : Brushes.Gray,
                FontSize = Math.Clamp(_definition.FontSize * .42, 8, 18),
                FontWeight = FontWeights.Bold
            };
            // Measuring first gives DesiredSize a real value, which is needed to center the label
            // horizontally and pin it to the bottom of the canvas; the Max calls keep it from
            // going off the left or top edge.
            clear.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(clear, Math.Max(0, cx - clear.DesiredSize.Width / 2));
            Canvas.SetTop(clear, Math.Max(0, height - clear.DesiredSize.Height));
            _radar.Children.Add(clear);
        }
    }

    private void AddRadarZone(double x, double centerY, double zoneHeight, bool twoCars, bool left)
    {
        // The bar width is 8% of the widget width, clamped to 7..18, so a 200-wide widget gets
        // 16-pixel bars.
        var barWidth = Math.Clamp(_definition.Width * .08, 7, 18);
        var rect = new Rectangle
        {
            Width = barWidth,
            Height = zoneHeight,
            RadiusX = 3,
            RadiusY = 3,
            Fill = Brush(_definition.Accent, Brushes.Red)
        };
        Canvas.SetLeft(rect, x - barWidth / 2);
        Canvas.SetTop(rect, centerY - zoneHeight / 2);
        _radar.Children.Add(rect);

        // A single car needs only the main bar; the smaller second bar is added only for the
        // two-car states.
        if (!twoCars) return;

        var second = new Rectangle
        {
            Width = barWidth * .70,
            Height = zoneHeight * .68,
            RadiusX = 3,
            RadiusY = 3,
            Fill = Brushes.OrangeRed
        };

        // The second bar sits 1.35 bar widths further outward, negative on the left, so with
        // 16-pixel bars it is centered 21.6 pixels beyond the first.
        var offset = barWidth * 1.35 * (left ? -1 : 1);
        Canvas.SetLeft(second, x + offset - second.Width / 2);
        Canvas.SetTop(second, centerY - second.Height / 2);
        _radar.Children.Add(second);
    }

    /// <summary>
    /// Both colors come from FlagInfo and are parsed by Brush, falling back to black and white if
    /// parsing fails.
    /// </summary>
    private void ApplyFlagStyle(DashTelemetrySnapshot snapshot)
    {
        var info = FlagInfo(snapshot);
        var background = info.Background;
        var foreground = info.Foreground;
        Background = Brush(background, Brushes.Black);
        _value.Foreground = Brush(foreground, Brushes.White);
    }

    /// <summary>
    /// Returns the first match in a fixed precedence order, so when several bits are set the
    /// earlier check wins; for example, flags with both 0x00000001 and 0x00000010 set give
    /// "CHECKERED", not "RED FLAG". When no bit matches, the result depends only on the connection
    /// state.
    /// </summary>
    private static (string Label, string Background, string Foreground) FlagInfo(DashTelemetrySnapshot snapshot)
    {
        // Reading the flags as unsigned lets the top bit be tested with the 0x80000000 mask like
        // all the others.
        var flags = unchecked((uint)snapshot.SessionFlags);

        // Critical/scoring states first.
        if ((flags & 0x00200000) != 0) return ("SCORING INVALID", "#FF111111", "#FFFF3B30");
        if ((flags & 0x00020000) != 0) return ("DISQUALIFIED", "#FF111111", "#FFFFFFFF");
        if ((flags & 0x00100000) != 0) return ("REPAIR", "#FF111111", "#FFFF8A00");

        // Black / furled.
        if ((flags & 0x00010000) != 0) return ("BLACK FLAG", "#FF080808", "#FFFFFFFF");
        if ((flags & 0x00080000) != 0) return ("BLACK FLAG FURLED", "#FF080808", "#FFFFFFFF");

        // Session end / race control.
        if ((flags & 0x00000001) != 0) return ("CHECKERED", "#FFF4F4F4", "#FF111111");
        if ((flags & 0x00000002) != 0) return ("WHITE FLAG", "#FFF4F4F4", "#FF111111");

        // Red / yellow.
        if ((flags & 0x00000010) != 0) return ("RED FLAG", "#FFD50016", "#FFFFFFFF");
        // Masks with two bits set match when either bit is set.
        if ((flags & 0x00008100) != 0) return ("YELLOW WAVING", "#FFFFD400", "#FF111111");
        if ((flags & 0x00004008) != 0) return ("YELLOW", "#FFFFD400", "#FF111111");

        // Position/coordination.
        if ((flags & 0x00000020) != 0) return ("BLUE FLAG", "#FF1266E3", "#FFFFFFFF");
        if ((flags & 0x00000040) != 0) return ("DEBRIS", "#FFFFD400", "#FF111111");
        if ((flags & 0x00000080) != 0) return ("CROSSED FLAGS", "#FFF4F4F4", "#FF111111");

        // Countdown / laps to green.
        if ((flags & 0x00000200) != 0) return ("ONE LAP TO GREEN", "#FFFFD400", "#FF111111");
        if ((flags & 0x00001000) != 0) return ("FIVE TO GO", "#FFF4F4F4", "#FF111111");
        if ((flags & 0x00000800) != 0) return ("TEN TO GO", "#FFF4F4F4", "#FF111111");
        if ((flags & 0x00002000) != 0) return ("WAVING FLAG", "#FFF4F4F4", "#FF111111");

        // Main session states.
        if ((flags & 0x00000400) != 0) return ("GREEN HELD", "#FF00A651", "#FFFFFFFF");
        if ((flags & 0x80000000) != 0 || (flags & 0x00000004) != 0) return ("GREEN", "#FF00A651", "#FFFFFFFF");
        if ((flags & 0x40000000) != 0) return ("SET", "#FFD50016", "#FFFFFFFF");
        if ((flags & 0x20000000) != 0) return ("READY", "#FFFFD400", "#FF111111");

        // Service allowed is a status bit that stays set, not a flag: shown only when no flag is out.
        if ((flags & 0x00040000) != 0) return ("SERVICE", "#FF111111", "#FFFF8A00");

        // The connection state is checked only after every flag bit, so a disconnected snapshot
        // that still carries flags shows the flag.
        if (!snapshot.IsConnected) return ("OFFLINE", "#FF202225", "#FF8A8D93");
        return ("CLEAR", "#FF202225", "#FFFFFFFF");
    }

    /// <summary>
    /// Thresholds are tested from highest to lowest, so the highest reached level decides the
    /// color; a threshold of zero or less is skipped, and the accent color is used below all of
    /// them.
    /// </summary>
    private Brush RpmBrush(DashTelemetrySnapshot snapshot)
    {
        // The bar blinks by switching between red and transparent depending on whether the current
        // millisecond is under 500, so it only appears to flash while updates keep arriving.
        if (snapshot.ShiftBlinkRpm > 0 && snapshot.Rpm >= snapshot.ShiftBlinkRpm)
            return DateTime.UtcNow.Millisecond < 500 ? Brushes.Red : Brushes.Transparent;
        if (snapshot.ShiftLightLastRpm > 0 && snapshot.Rpm >= snapshot.ShiftLightLastRpm) return Brushes.Red;
        if (snapshot.ShiftRpm > 0 && snapshot.Rpm >= snapshot.ShiftRpm) return Brushes.Orange;
        if (snapshot.ShiftLightFirstRpm > 0 && snapshot.Rpm >= snapshot.ShiftLightFirstRpm) return Brushes.LimeGreen;
        return Brush(_definition.Accent, Brushes.Red);
    }

    /// <summary>
    /// Rounds to whole degrees, so 85.6 gives "86°"; NaN and infinities show a dash.
    /// </summary>
    private static string TireValue(double value) => double.IsFinite(value) ? $"{value:0}°" : "—";

    /// <summary>
    /// Does nothing for other kinds. Otherwise it rebuilds the map canvas on every call, drawing in
    /// order the track line, the turn badges and then the car dots.
    /// </summary>
    public void UpdateTrackMap(TrackMapSnapshot snapshot)
    {
        if (_definition.Kind != DashWidgetKind.TrackMap) return;

        _value.Visibility = Visibility.Collapsed;
        _map.Visibility = Visibility.Visible;
        _map.Children.Clear();
        // Insets the canvas from the widget, with a minimum of 20 pixels per side.
        var width = Math.Max(20, _definition.Width - 28);
        var height = Math.Max(20, _definition.Height - 36);
        _map.Width = width;
        _map.Height = height;

        // A polyline needs at least two points, so shorter paths show the placeholder text, offset
        // to sit roughly in the middle.
        if (snapshot.Path.Count < 2)
        {
            var text = new TextBlock { Text = "TRACK MAP READY", Foreground = _value.Foreground, FontSize = 14 };
            Canvas.SetLeft(text, Math.Max(0, width / 2 - 65)); Canvas.SetTop(text, Math.Max(0, height / 2 - 8));
            _map.Children.Add(text); return;
        }

        // Path points are scaled by the canvas size as fractions, so (0.5, 0.25) on a 200 by 100
        // canvas lands at (100, 25).
        var points = new PointCollection(snapshot.Path.Select(point => new Point(point.X * width, point.Y * height)));
        var path = new Polyline { Points = points, Stroke = Brush(_definition.Foreground, Brushes.White), StrokeThickness = 4, StrokeLineJoin = PenLineJoin.Round };
        _map.Children.Add(path);

        // An empty array stands in when turn numbers are off, so the loop body runs only when they
        // are enabled.
        foreach (var marker in _definition.TrackMapShowTurnNumbers
            ? snapshot.Turns
            : Array.Empty<TrackMapTurnMarker>())
        {
            var size = _definition.TrackMapTurnLabelSize;
            var badge = new Border
            {
                Width = size,
                Height = size,
                CornerRadius = new CornerRadius(size / 2),
                Background = _definition.TrackMapTurnNumberBackground
                    ? Brush(_definition.Accent, Brushes.Red)
                    : Brushes.Transparent,
                BorderBrush = _definition.TrackMapTurnNumberBackground
                    ? Brushes.White
                    : Brushes.Transparent,
                BorderThickness = _definition.TrackMapTurnNumberBackground
                    ? new Thickness(1)
                    : new Thickness(0),
                Child = new TextBlock
                {
                    Text = marker.Number.ToString(),
                    Foreground = Brushes.White,
                    FontSize = Math.Clamp(size * .58, 8, 34),
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextAlignment = TextAlignment.Center
                }
            };
            // Subtracting half the badge size centers each badge on its turn point.
            Canvas.SetLeft(badge, marker.Point.X * width - size / 2);
            Canvas.SetTop(badge, marker.Point.Y * height - size / 2);
            _map.Children.Add(badge);
        }

        // Car dots are added last, so they draw above the track line and badges; the player's dot
        // is larger and red.
        foreach (var marker in snapshot.Markers)
        {
            var dot = new Ellipse { Width = marker.IsPlayer ? 12 : 8, Height = marker.IsPlayer ? 12 : 8, Fill = marker.IsPlayer ? Brushes.Red : Brushes.White };
            Canvas.SetLeft(dot, marker.Point.X * width - dot.Width / 2); Canvas.SetTop(dot, marker.Point.Y * height - dot.Height / 2);
            _map.Children.Add(dot);
        }
    }

    /// <summary>
    /// Rebuilds every chat row on each call and then scrolls to the bottom; it returns at once for
    /// widgets of other kinds.
    /// </summary>
    internal void UpdateChat(IReadOnlyList<StreamChatMessage> messages)
    {
        if (_definition.Kind != DashWidgetKind.Chat) return;
        _value.Visibility = Visibility.Collapsed;
        _chatScroll.Visibility = Visibility.Visible;
        _chatMessages.Children.Clear();

        // The chat font follows 28% of the widget height, with a floor of 10, and is capped at the
        // configured FontSize.
        var chatFontSize = Math.Min(_definition.FontSize, Math.Max(10, Height * .28));
        if (messages.Count == 0)
        {
            _chatMessages.Children.Add(new TextBlock
            {
                Text = "TWITCH + YOUTUBE · CHAT READY",
                Foreground = Brush(_definition.Foreground, Brushes.White),
                FontSize = Math.Max(9, chatFontSize),
                TextWrapping = TextWrapping.Wrap
            });
            return;
        }

        // TakeLast keeps only the newest ChatMaxMessages entries, and a value of zero or less
        // yields no rows.
        foreach (var message in messages.TakeLast(_definition.ChatMaxMessages))
        {
            var row = new TextBlock
            {
                Foreground = Brush(_definition.Foreground, Brushes.White),
                FontSize = Math.Max(9, chatFontSize),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, _definition.ChatMessageSpacing)
            };
            if (_definition.ChatShowTimestamp)
            {
                row.Inlines.Add(new Run(message.Timestamp.ToLocalTime().ToString("HH:mm") + " ")
                {
                    Foreground = Brushes.Gray,
                    FontSize = Math.Max(8, chatFontSize - 2)
                });
            }
            if (_definition.ChatShowPlatform)
            {
                // Any platform other than "Twitch", compared case-insensitively, is labelled and
                // colored as YouTube.
                var isTwitch = message.Platform.Equals("Twitch", StringComparison.OrdinalIgnoreCase);
                row.Inlines.Add(new Run(isTwitch
                    ? "TW "
                    : "YT ")
                {
                    Foreground = Brush(isTwitch
                        ? _definition.ChatTwitchNameColor
                        : _definition.ChatYouTubeNameColor, Brushes.Red),
                    FontWeight = FontWeights.Bold,
                    FontSize = Math.Max(8, chatFontSize - 2)
                });
            }
            // Badges are inline pills whose color comes from BadgeBrush; blank badges are skipped.
            if (_definition.ChatShowBadges && !string.IsNullOrWhiteSpace(message.Badge))
            {
                var pill = new Border
                {
                    Background = BadgeBrush(message.Badge),
                    CornerRadius = new CornerRadius(2),
                    Padding = new Thickness(3, 0, 3, 0),
                    Margin = new Thickness(0, 0, 4, 0),
                    Child = new TextBlock
                    {
                        Text = message.Badge.ToUpperInvariant(),
                        Foreground = Brushes.White,
                        FontWeight = FontWeights.Bold,
                        FontSize = Math.Max(7, chatFontSize - 4)
                    }
                };
                row.Inlines.Add(new InlineUIContainer(pill) { BaselineAlignment = BaselineAlignment.Center });
            }
            var isTwitchMessage = message.Platform.Equals("Twitch", StringComparison.OrdinalIgnoreCase);
            // The author's own color is used only for Twitch messages when author colors are
            // enabled and a color is present; an unparsable color falls back to white in Brush.
            var authorColor = isTwitchMessage &&
                              _definition.ChatUseAuthorColors &&
                              !string.IsNullOrWhiteSpace(message.Color)
                ? message.Color
                : isTwitchMessage
                    ? _definition.ChatTwitchNameColor
                    : _definition.ChatYouTubeNameColor;

            row.Inlines.Add(new Run($"{message.Author}: ")
            {
                Foreground = Brush(authorColor, Brushes.White),
                FontWeight = FontWeights.Bold
            });
            row.Inlines.Add(new Run(message.Text));
            _chatMessages.Children.Add(row);
        }

        // Scrolling to the end keeps the newest messages in view, since older rows scroll off the
        // top.
        _chatScroll.ScrollToEnd();
    }

    /// <summary>
    /// Matching is case-insensitive because of the upper-casing, and unknown badges get the neutral
    /// default brush.
    /// </summary>
    private static Brush BadgeBrush(string badge) => badge.ToUpperInvariant() switch
    {
        "HOST" => Brush("#FFE91916", Brushes.Red),
        "MOD" => Brush("#FF00A86B", Brushes.Green),
        "SUB" => Brush("#FF9147FF", Brushes.Purple),
        "MEMBER" => Brush("#FFFF3D2E", Brushes.Red),
        _ => Brush("#FF555A64", Brushes.Gray)
    };

    /// <summary>
    /// Formats lap seconds as minutes:seconds.milliseconds, so 83.456 gives "1:23.456". Zero or
    /// negative values mean no time and show dashes.
    /// </summary>
    private static string Time(double seconds)
    {
        if (seconds <= 0) return "--:--.---";
        var span = TimeSpan.FromSeconds(seconds); return $"{(int)span.TotalMinutes}:{span.Seconds:00}.{span.Milliseconds:000}";
    }
    /// <summary>
    /// Shows up to two decimals and drops trailing zeros, so 3.5 gives "3.5" and 2 gives "2";
    /// values that are not finite show a dash.
    /// </summary>
    private static string AidValue(double value) => double.IsFinite(value)
        ? value.ToString("0.##", CultureInfo.InvariantCulture)
        : "—";

    /// <summary>
    /// Builds up to four lines in a fixed order: real time, game time, real date and game date. A
    /// missing in-game time shows a dash, and the text "CLOCK" appears when every line is turned
    /// off.
    /// </summary>
    private string FormatClock(DashTelemetrySnapshot snapshot)
    {
        var lines = new List<string>();
        var realNow = DateTime.Now;
        var inGameNow = snapshot.InGameDateTime;
        // The invariant culture used below gives "tt" its AM and PM designators in twelve-hour
        // mode.
        var timeFormat = _definition.ClockTimeFormat == DashClockTimeFormat.TwelveHour
            ? "hh:mm:ss tt"
            : "HH:mm:ss";
        // Any date format value other than the two named ones uses the day.month.year pattern.
        var dateFormat = _definition.ClockDateFormat switch
        {
            DashClockDateFormat.MonthDayYear => "MM/dd/yyyy",
            DashClockDateFormat.YearMonthDay => "yyyy-MM-dd",
            _ => "dd.MM.yyyy"
        };

        if (_definition.ClockShowRealTime)
            lines.Add("REAL  " + realNow.ToString(timeFormat, CultureInfo.InvariantCulture));
        if (_definition.ClockShowInGameTime)
            lines.Add("GAME  " + (inGameNow?.ToString(timeFormat, CultureInfo.InvariantCulture) ?? "—"));
        if (_definition.ClockShowRealDate)
            lines.Add("REAL  " + realNow.ToString(dateFormat, CultureInfo.InvariantCulture));
        if (_definition.ClockShowInGameDate)
            lines.Add("GAME  " + (inGameNow?.ToString(dateFormat, CultureInfo.InvariantCulture) ?? "—"));

        return lines.Count == 0 ? "CLOCK" : string.Join("\n", lines);
    }
    /// <summary>
    /// Creates a new brush on each call; any exception from parsing or converting the string is
    /// caught, and the given fallback is returned instead.
    /// </summary>
    private static Brush Brush(string value, Brush fallback)
    {
        try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(value)); }
        catch { return fallback; }
    }
}
