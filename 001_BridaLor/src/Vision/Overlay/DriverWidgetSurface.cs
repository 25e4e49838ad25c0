/*
 * Draws one of several driver telemetry widgets straight into a WPF element on each render, using
 * the current Snapshot, Options and Theme. OnRender first decides whether the data is stale and
 * draws a status tag. It then hands off to one drawing routine per widget Kind. Those routines
 * share small primitives for text, boxes, bars, grid lines and polyline traces. Brushes are parsed
 * and frozen into a static cache that every instance shares, while formatted text is cached per
 * instance and dropped whenever the theme font or the current culture changes.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using BridaLor.Services;
using BridaLor.Vision.Driver;
using BridaLor.Vision.Telemetry;

namespace BridaLor.Vision.Overlay;

public sealed class DriverWidgetSurface : FrameworkElement
{
    /// <summary>
    /// Shared by every instance; keyed by the exact colour string, so two spellings of the same
    /// colour get separate entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Brush> BrushCache = new();
    private static readonly Brush Green = Frozen("#71E592");
    private static readonly Brush Red = Frozen("#FF655F");
    private static readonly Brush Blue = Frozen("#68BFFF");
    private static readonly Brush Purple = Frozen("#C08AFF");
    private static readonly Brush Gold = Frozen("#FFD168");
    /// <summary>
    /// Built once through CreateGridPen so the pen is frozen and reused by every Grid call.
    /// </summary>
    private static readonly Pen GridPen = CreateGridPen();
    /// <summary>
    /// Font name and culture used for the last text layout; Text compares them on each call and
    /// rebuilds _typeface and empties _textCache when either differs.
    /// </summary>
    private string? _textFont; private string? _textCulture; private Typeface _typeface = null!;
    /// <summary>
    /// These are plain properties, so assigning them does not by itself redraw the element.
    /// </summary>
    public VisionWidgetKind Kind { get; set; }
    public VisionWidgetSettings Options { get; set; } = new();
    public VisionThemeSettings Theme { get; set; } = new();
    public DriverWidgetSnapshot Snapshot { get; set; } = DriverWidgetSnapshot.Empty;
    public bool IsExample { get; set; }
    /// <summary>
    /// Any language value other than exactly "en" gets the German strings.
    /// </summary>
    private bool En => LocalizationService.CurrentLanguage == "en";
    private string L(string de, string en) => En ? en : de;
    /// <summary>
    /// Theme colours are parsed on every access but hit the brush cache after the first; an
    /// unparsable colour falls back to white or silver.
    /// </summary>
    private Brush Ink => Parse(Theme.TextColor, Brushes.White);
    private Brush Muted => Parse(Theme.MutedTextColor, Brushes.Silver);
    public DriverWidgetSurface() { ClipToBounds = true; SnapsToDevicePixels = true; }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var w = ActualWidth; var h = ActualHeight;
        // Below 40 by 35 units nothing is drawn at all.
        if (w < 40 || h < 35) return;
        // Stale only in live mode: either no local car or a frame more than two seconds old by UTC
        // clock, e.g. a frame stamped 3 s ago. Example mode is never stale.
        bool stale = !IsExample && (!Snapshot.HasLocalCar || DateTime.UtcNow - Snapshot.Frame.TimestampUtc > TimeSpan.FromSeconds(2));
        // y is the top of the widget content; 25 leaves room for the status tag drawn at y 9,
        // otherwise content starts at 10.
        var y = Options.ShowHeader || stale ? 25d : 10d;
        if (Options.ShowHeader)
        {
            // The tag sits 87 units in from the right edge but never left of x 12; example wins
            // over paused, paused over live.
            Text(dc, IsExample ? L("BEISPIEL", "EXAMPLE") : stale ? L("PAUSE", "PAUSED") : "LIVE", Math.Max(12, w - 87), 9, 10, IsExample || stale ? Gold : Muted, 75);
        }
        else if (stale)
            Text(dc, L("PAUSE", "PAUSED"), Math.Max(12, w - 87), 9, 10, Gold, 75);
        // When stale, the inputs widget keeps showing its recorded traces at 60% opacity instead
        // of the waiting message.
        if (stale && Kind == VisionWidgetKind.DriverInputs && Snapshot.Inputs.Length > 0)
        {
            dc.PushOpacity(0.6);
            Inputs(dc, w, h, y);
            dc.Pop();
            return;
        }
        // Lap history and pace chart work from recorded laps and keep drawing when stale; every
        // other kind shows a waiting line and stops.
        if (stale && Kind is not VisionWidgetKind.LapHistory and not VisionWidgetKind.PaceChart)
        {
            Text(dc, Snapshot.Frame.IsReplay ? L("Replay · keine Fahrer-Livedaten", "Replay · no live driver data") : L("Warte auf eigene Fahrzeugdaten", "Waiting for your car"), 12, y + 8, 14, Muted, w - 24);
            return;
        }
        switch (Kind)
        {
            case VisionWidgetKind.VisualSpotter: Spotter(dc, w, h, y); break;
            case VisionWidgetKind.PitHelper: Pit(dc, w, h, y); break;
            case VisionWidgetKind.DriverInputs: Inputs(dc, w, h, y); break;
            case VisionWidgetKind.TrafficAlert: Traffic(dc, w, h, y); break;
            case VisionWidgetKind.DriverDashboard: Dashboard(dc, w, h, y); break;
            case VisionWidgetKind.LapHistory: History(dc, w, h, y); break;
            case VisionWidgetKind.PaceChart: Pace(dc, w, h, y); break;
            case VisionWidgetKind.DeltaTrace: Delta(dc, w, h, y); break;
        }
    }

    private void Spotter(DrawingContext dc, double w, double h, double y)
    {
        // Side states drive the labels: 0 shows a dash, 2 shows "2", any other positive value
        // shows the direction word, and any positive value lights the bar gold.
        var s = DriverTelemetryModel.Spotter(Snapshot) is var t ? (Available: t.Valid, LeftState: t.Left, RightState: t.Right) : default;
        if (!s.Available) { Text(dc, L("Spotter nicht verfügbar", "Spotter unavailable"), 12, y + 9, 14, Muted, w - 24); return; }
        // Bars fill the remaining height (at least 15) and 22% of the width (at least 40).
        var barH = Math.Max(15, h - y - 12); var barW = Math.Max(40, w * 0.22);
        Box(dc, new Rect(12, y, barW, barH), s.LeftState > 0 ? Gold : Frozen("#353535"));
        Box(dc, new Rect(w - barW - 12, y, barW, barH), s.RightState > 0 ? Gold : Frozen("#353535"));
        Text(dc, s.LeftState == 0 ? "—" : s.LeftState == 2 ? "2" : L("LINKS", "LEFT"), 20, y + 12, 13, s.LeftState > 0 ? Brushes.Black : Muted, barW - 12);
        Text(dc, s.RightState == 0 ? "—" : s.RightState == 2 ? "2" : L("RECHTS", "RIGHT"), w - barW - 4, y + 12, 13, s.RightState > 0 ? Brushes.Black : Muted, barW - 12);
        // The centre label is green only when both sides are zero.
        Text(dc, s.LeftState + s.RightState == 0 ? L("FREI", "CLEAR") : L("NEBEN DIR", "ALONGSIDE"), barW + 24, y + 12, 13, s.LeftState + s.RightState == 0 ? Green : Gold, w - barW * 2 - 48);
    }

    private void Pit(DrawingContext dc, double w, double h, double y)
    {
        var p = DriverTelemetryModel.Pit(Snapshot);
        Text(dc, p.InPitLane ? L("BOXENGASSE", "PIT LANE") : L("AUF DER STRECKE", "ON TRACK"), 12, y, 11, Muted, w - 24);
        // Speed turns red only in the pit lane with a known limit and more than 0.5 km/h over it:
        // with limit 80, 80.4 stays ink and 80.6 is red.
        Text(dc, $"{p.SpeedKph:0} km/h", 12, y + 24, 29, p.InPitLane && p.LimitKph is { } lim && p.SpeedKph > lim + .5 ? Red : Ink, w * .55);
        Text(dc, L("Limit ", "Limit ") + (p.LimitKph is { } l ? $"{l:0} km/h" : "—"), w * 0.58, y + 29, 15, Muted, w * .4 - 12);
        Text(dc, "Limiter  " + (p.Limiter is null ? "—" : p.Limiter.Value ? L("AN", "ON") : L("AUS", "OFF")), 12, y + 68, 14, p.Limiter == true ? Green : Muted, w - 24);
        // Within ±5 m counts as at the box, further negative means passed, otherwise the rounded
        // distance is shown: -3 gives at box, -12 passed, 42 "~42 m".
        string box = p.BoxMeters is not { } m ? L("Standplatz —", "Pit box —") : Math.Abs(m) < 5 ? L("Am Standplatz", "At your pit box") : m < 0 ? L("Standplatz passiert", "Pit box passed") : L("Standplatz ~","Pit box ~") + $"{m:0} m";
        // Gold for 0 up to just under 100 m ahead.
        Text(dc, box, 12, y + 95, 18, p.BoxMeters is { } d && d >= 0 && d < 100 ? Gold : Ink, w - 24);
        Text(dc, L("Distanz entlang des Streckenfortschritts", "Distance estimated from track progress"), 12, h - 23, 10, Muted, w - 24);
    }

    private void Inputs(DrawingContext dc, double w, double h, double y)
    {
        var last = Snapshot.Inputs.LastOrDefault();
        Text(dc, L("Gas ", "Throttle ") + Percent(last.Throttle), 12, y, 11, Green, w / 3 - 12);
        Text(dc, L("Bremse ", "Brake ") + Percent(last.Brake), w / 3, y, 11, Red, w / 3 - 8);
        // Steering is in radians, shown in signed degrees: 0.5 rad gives "+29°".
        Text(dc, L("Lenkung ", "Steering ") + (last.Steering is { } Steer ? $"{Steer * 180 / Math.PI:+0;-0;0}°" : "—"), w * 2 / 3, y, 11, Blue, w / 3 - 12);
        if (Options.InputShowBars)
        {
            Bar(dc, new Rect(12, y + 22, w / 3 - 24, 5), last.Throttle, Green);
            Bar(dc, new Rect(w / 3, y + 22, w / 3 - 14, 5), last.Brake, Red);
            // Steering maps to 0..1 with 0.5 as centre, reaching the ends at half a turn either
            // way: π/2 rad gives 0.75.
            Bar(dc, new Rect(w * 2 / 3, y + 22, w / 3 - 12, 5), last.Steering is { } stw ? (float?)(0.5 + Math.Clamp(stw / (Math.PI * 2), -0.5, 0.5)) : null, Blue);
        }
        // The plot starts below the readouts (and bars if shown); the 25-unit left margin holds
        // the "100" and "0" axis labels.
        var top = y + (Options.InputShowBars ? 41 : 25);
        var plot = new Rect(25, top, Math.Max(1, w - 39), Math.Max(10, h - top - 28));
        Grid(dc, plot);
        var seconds = Math.Clamp(Options.InputHistorySeconds, 5, 30);
        // The right edge is the later of the frame's session time and the newest sample, so the
        // newest sample always lies inside the window of 5 to 30 s.
        var end = Math.Max(Snapshot.Frame.SessionTime, last.Time);
        var start = end - seconds;
        Text(dc, "100", 1, plot.Top - 4, 9, Muted, 23);
        Text(dc, "0", 9, plot.Bottom - 7, 9, Muted, 15);
        Text(dc, $"−{seconds} s", plot.Left, h - 20, 10, Muted, 60);
        Text(dc, L("Jetzt", "Now"), Math.Max(plot.Left, plot.Right - 38), h - 20, 10, Muted, 40);
        // Throttle first, then brake on top; each call also overlays its slip or ABS segments.
        InputTrace(dc, Snapshot.Inputs, plot, start, end, false);
        InputTrace(dc, Snapshot.Inputs, plot, start, end, true);
        // Gaps between 0.25 s and 2 s are bridged with a dotted line, longer ones stay blank;
        // steering 0.5 lands on the middle grid line.
        Trace(dc, Snapshot.Inputs.Select(p => (p.Time, p.Steering is { } stw ? (double?)(0.5 + Math.Clamp(stw / (Math.PI * 2), -0.5, 0.5)) : null)), plot, start, end, Blue, 1.8, maxGap: 2);
        if (Options.InputShowClutch)
        {
            Trace(dc, Snapshot.Inputs.Select(p => (p.Time, p.Clutch is { } c ? (double?)c : null)), plot, start, end, Gold, 1.5, maxGap: 2);
            Text(dc, L("Kupplung ", "Clutch ") + Percent(last.Clutch), w / 2 - 35, h - 20, 10, Gold, 120);
        }
    }

    private void Traffic(DrawingContext dc, double w, double h, double y)
    {
        var cars = DriverTelemetryModel.Traffic(Snapshot, Options.TrafficWarningSeconds, Options.TrafficFasterClassesOnly);
        if (cars.Length == 0) { Text(dc, L("Keine Verkehrswarnung", "No traffic warning"), 12, y + 12, 15, Muted, w - 24); return; }
        foreach (var c in cars)
        {
            // Rows are 30 units tall; drawing stops once the next row would end within 9 units of
            // the bottom.
            if (y + 24 > h - 9) break;
            // Only the low 24 bits of Color become the hex RGB string, e.g. 0x12FF8800 gives
            // "#FF8800".
            Box(dc, new Rect(12, y + 3, 4, 21), Frozen($"#{c.Color & 0xFFFFFF:X6}"));
            Text(dc, $"{c.ClassName} · #{c.Number} {c.Name}", 24, y + 4, 12, Ink, w - 114);
            Text(dc, $"~{c.GapSeconds:0.0} s", w - 80, y + 3, 15, Gold, 69);
            y += 30;
        }
    }

    private void Dashboard(DrawingContext dc, double w, double h, double y)
    {
        var frame = Snapshot.Frame;
        // Redline falls back to shift RPM when not positive; if both are zero no light turns on.
        var shift = Snapshot.Session.ShiftRpm; var redline = Snapshot.Session.RedlineRpm; if (redline <= 0) redline = shift;
        for (var i = 0; i < 12; i++)
        {
            // Light i turns on above 55% plus 3.5% per step of redline: light 0 above 55%, light
            // 11 above 93.5%. Lights 0–5 are green, 6–8 red, 9–11 blue.
            var on = frame.EngineRpm is { } r && redline > 0 && r / redline > .55 + i * .035;
            Box(dc, new Rect(12 + i * (w - 24) / 12, y, Math.Max(2, (w - 24) / 12 - 4), 7), on ? (i > 8 ? Blue : i > 5 ? Red : Green) : Frozen("#383838"));
        }
        // Only known keys, duplicates removed, at most seven; a null list yields no fields.
        var fields = (Options.DashboardFields ?? []).Where(k => k is "Gear" or "Speed" or "RPM" or "BB" or "TC" or "ABS" or "Fuel").Distinct().Take(7).ToArray();
        // Three columns from 390 units wide, else two; five fields in two columns give three rows,
        // each at least 40 units tall.
        var columns = w >= 390 ? 3 : 2; var rows = Math.Max(1, (int)Math.Ceiling(fields.Length / (double)columns));
        var rowH = Math.Max(40, (h - y - 25) / rows); var cellW = (w - 24) / columns;
        for (var i = 0; i < fields.Length; i++)
        {
            // Gear -1 shows R and 0 shows N; speed converts m/s to km/h, so 25 m/s shows "90".
            var value = fields[i] switch
            {
                "Gear" => frame.Gear == -1 ? L("R", "R") : frame.Gear is int g ? (g == 0 ? L("N", "N") : g.ToString()) : "—",
                "Speed" => (frame.SpeedMetersPerSecond * 3.6).ToString("0"),
                "RPM" => Number(frame.EngineRpm, "0"),
                "BB" => Number(frame.PitwallBrakeBias, "0.0") + (frame.PitwallBrakeBias is null ? "" : "%"),
                "TC" => Number(frame.TractionControl, "0"),
                "ABS" => Number(frame.AbsSetting, "0"),
                "Fuel" => Number(frame.PitwallFuelLitres, "0.0"),
                _ => "—"
            };
            var label = fields[i] == "Speed" ? "km/h" : fields[i] == "Fuel" ? L("Sprit · L", "Fuel · L") : fields[i] == "Gear" ? L("Gang", "Gear") : fields[i];
            // Fields fill row by row: index 4 with three columns lands in column 1 of row 1.
            var x = 12 + (i % columns) * cellW; var cellY = y + 21 + (i / columns) * rowH;
            Text(dc, label, x, cellY, 10, Muted, cellW - 8);
            // Value font shrinks with row height, capped at 27; RPM turns blue at or above a set
            // shift RPM.
            Text(dc, value, x, cellY + 17, Math.Min(27, rowH - 23), fields[i] == "RPM" && frame.EngineRpm is { } r2 && r2 >= shift && shift > 0 ? Blue : Ink, cellW - 8);
        }
    }

    private void History(DrawingContext dc, double w, double h, double y)
    {
        Text(dc, L("Runde", "Lap"), 12, y, 10, Muted, 50); Text(dc, L("Zeit", "Time"), w * .22, y, 10, Muted, 100); Text(dc, "Δ", w * .57, y, 10, Muted, 50); Text(dc, "L", w - 60, y, 10, Muted, 48);
        y += 22;
        // Invalid laps are listed only if the option allows; the personal best comes from valid,
        // non-estimated laps and is 0 when there are none.
        var laps = Snapshot.Laps.Where(l => Options.LapHistoryIncludeInvalid || l.Valid).ToArray();
        var personal = Snapshot.Laps.Where(l => l.Valid && !l.Estimated).Select(l => l.Seconds).DefaultIfEmpty(0).Min();
        // As many 25-unit rows as fit above the footer, at least one, with the newest lap on top.
        var rows = Math.Max(1, (int)((h - y - 26) / 25));
        foreach (var lap in laps.TakeLast(rows).Reverse())
        {
            var brush = !lap.Valid ? Muted : lap.Seconds == personal ? Purple : Ink;
            Text(dc, lap.Number.ToString(), 12, y, 13, brush, 50);
            Text(dc, (lap.Estimated ? "~" : "") + Time(lap.Seconds), w * .22, y, 13, brush, w * .34);
            // Invalid laps show their reason tag; valid laps show the gap to the personal best,
            // e.g. 92.345 against 91.800 gives "+0.545".
            Text(dc, !lap.Valid ? (lap.Reason == "pit" ? "PIT" : lap.Reason is "partial" or "gap" ? L("Teil", "Part") : "×") : (personal > 0 ? $"+{lap.Seconds - personal:0.000}" : "—"), w * .57, y, 12, brush, w * .25 - 5);
            Text(dc, lap.FuelUsed is { } fuel ? $"{fuel:0.00}" : "—", w - 60, y, 12, Muted, 48);
            y += 25;
        }
        if (laps.Length == 0) Text(dc, L("Erste vollständige Runde abwarten", "Waiting for the first completed lap"), 12, y + 4, 12, Muted, w - 24);
        // The footer counts every recorded lap, including any filtered out above.
        Text(dc, L("Eigene Aufzeichnung", "Local recording") + $" · {Snapshot.Laps.Length} " + L("Runden", "laps"), 12, h - 21, 10, Muted, w - 24);
    }

    private void Pace(DrawingContext dc, double w, double h, double y)
    {
        // The last N valid, non-estimated laps, with N clamped to 3–10.
        var laps = Snapshot.Laps.Where(l => l.Valid && !l.Estimated).TakeLast(Math.Clamp(Options.PaceLapWindow, 3, 10)).ToArray();
        if (laps.Length == 0) { Text(dc, L("Noch keine gültigen Runden", "No valid laps yet"), 12, y + 10, 14, Muted, w - 24); return; }
        var avg = laps.Average(l => l.Seconds);
        // Population standard deviation: laps 90, 91 and 92 give an average of 91 and a spread of
        // about 0.816.
        var sigma = Math.Sqrt(laps.Average(l => Math.Pow(l.Seconds - avg, 2)));
        Text(dc, "Ø " + Time(avg), 12, y, 22, Ink, w * .6);
        Text(dc, L("Streuung ", "Spread ") + $"{sigma:0.000} s", w * .58, y + 5, 11, Muted, w * .4);
        var plot = new Rect(16, y + 42, Math.Max(1, w - 32), Math.Max(10, h - y - 72));
        Grid(dc, plot);
        // Padding by 0.1 s keeps max − min at least 0.2, so the ratio below never divides by zero.
        var min = laps.Min(l => l.Seconds) - .1; var max = laps.Max(l => l.Seconds) + .1;
        var width = plot.Width / laps.Length;
        for (var i = 0; i < laps.Length; i++)
        {
            // Slower laps get taller bars, at least 8 units: with min 90.9 and max 92.1, a 91.5
            // lap has ratio 0.5.
            var heightRatio = (laps[i].Seconds - min) / (max - min); var barH = 8 + heightRatio * (plot.Height - 12);
            // Every lap equal to the window's fastest time is purple.
            Box(dc, new Rect(plot.Left + i * width + 3, plot.Bottom - barH, Math.Max(2, width - 6), barH), laps[i].Seconds == laps.Min(l => l.Seconds) ? Purple : Blue);
            Text(dc, laps[i].Number.ToString(), plot.Left + i * width + 3, plot.Bottom + 4, 10, Muted, width - 4);
        }
        Text(dc, $"{laps.Length}/{Options.PaceLapWindow} " + L("gültige Runden", "valid laps"), 12, h - 16, 9, Muted, w - 24);
    }

    private void Delta(DrawingContext dc, double w, double h, double y)
    {
        // "Last" selects the last lap trace; any other value uses the best trace.
        var reference = Options.DeltaReference == "Last" ? Snapshot.LastTrace : Snapshot.BestTrace;
        Text(dc, Options.DeltaReference == "Last" ? L("Letzte gültige eigene Runde", "Last valid recorded lap") : L("Beste gültige eigene Runde", "Best valid recorded lap"), 12, y, 11, Muted, w - 24);
        if (reference.Length < 2) { Text(dc, L("Referenzrunde wird aufgezeichnet", "Recording a reference lap"), 12, y + 30, 15, Muted, w - 24); return; }
        // Each current point is compared with the reference time at the same distance; positive
        // means slower than the reference, and null where the reference gives no time.
        var current = Snapshot.CurrentTrace.Select(p => { var old = DriverTelemetryModel.ReferenceTime(reference, p.Distance); return (p.Distance, old is { } t ? (double?)(p.Time - t) : null); }).ToArray();
        var last = current.LastOrDefault().Item2;
        // Red when behind; equal, ahead or unknown shows green.
        Text(dc, last is { } dLast ? $"{dLast:+0.000;-0.000;0.000} s" : "—", 12, y + 21, 24, last > 0 ? Red : Green, w - 24);
        var plot = new Rect(18, y + 60, Math.Max(1, w - 36), Math.Max(10, h - y - 87));
        Grid(dc, plot);
        // Symmetric vertical scale from the largest absolute delta, at least 1 s: a maximum of 2.4
        // gives ±2.4 s.
        var range = Math.Max(1, current.Where(p => p.Item2 is not null).Select(p => Math.Abs(p.Item2!.Value)).DefaultIfEmpty(1).Max());
        Text(dc, $"±{range:0.0} s", w - 73, y + 25, 11, Muted, 61);
        // Zero delta maps to the middle; losing time goes down and gaining time goes up. The x
        // range 0..1 drops points outside it, and with no maxGap the line breaks only at null
        // points.
        Trace(dc, current.Select(p => (p.Distance, p.Item2 is { } value ? (double?)(0.5 - value / (range * 2)) : null)), plot, 0, 1, Blue, 2);
        Text(dc, "0%", 12, h - 20, 10, Muted, 35);
        Text(dc, "100%", w - 48, h - 20, 10, Muted, 40);
    }

    private void Text(DrawingContext dc, string value, double x, double y, double size, Brush brush, double maxWidth)
    {
        // Skips text that is too narrow, too small, or starts below the element.
        if (maxWidth < 2 || size < 5 || y > ActualHeight) return;
        if (_textFont != Theme.FontFamily || _textCulture != CultureInfo.CurrentCulture.Name)
        {
            _textFont = Theme.FontFamily;
            _textCulture = CultureInfo.CurrentCulture.Name;
            _typeface = new Typeface(VisionFontCatalog.Create(Theme.FontFamily), FontStyles.Normal, FontWeights.Medium, FontStretches.Normal);
            _textCache.Clear();
        }
        // Theme scale applies, then clamps to 7–44.
        var fontSize = Math.Clamp(size * Theme.FontScale, 7, 44);
        // The key includes the brush and the DPI, so the same string in another colour or at
        // another scale gets its own layout.
        var key = (value, fontSize, brush, Math.Max(2, maxWidth), VisualTreeHelper.GetDpi(this).PixelsPerDip);
        if (!_textCache.TryGetValue(key, out var text))
        {
            text = new FormattedText(value, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, _typeface, key.fontSize, brush, key.PixelsPerDip)
            {
                MaxTextWidth = key.Item4, MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis
            };
            // At 512 entries the whole cache is emptied rather than evicted entry by entry.
            if (_textCache.Count >= 512) _textCache.Clear();
            _textCache[key] = text;
        }
        dc.DrawText(text, new Point(x, y));
    }
    private readonly Dictionary<(string Text, double Size, Brush Brush, double Width, double Dpi), FormattedText> _textCache = [];

    private static Pen CreateGridPen()
    {
        var pen = new Pen(Frozen("#414141"), 1); pen.Freeze(); return pen;
    }
    private static void Grid(DrawingContext dc, Rect plot)
    {
        // Three lines: top, middle and bottom of the plot.
        for (var i = 0; i < 3; i++) dc.DrawLine(GridPen, new Point(plot.Left, plot.Top + plot.Height * i / 2), new Point(plot.Right, plot.Top + plot.Height * i / 2));
    }
    private static void Box(DrawingContext dc, Rect rect, Brush brush) => dc.DrawRoundedRectangle(brush, null, rect, 3, 3);
    private static void Bar(DrawingContext dc, Rect rect, float? value, Brush brush)
    {
        Box(dc, rect, Frozen("#3B3B3B"));
        // The track is always drawn; the fill appears only for a finite value, clamped to 0–1.
        if (value is not { } fraction || !float.IsFinite(fraction)) return;
        Box(dc, new Rect(rect.X, rect.Y, rect.Width * Math.Clamp(fraction, 0, 1), rect.Height), brush);
    }
    /// <summary>
    /// Plots (x, value) pairs with values in 0..1 across the plot; points outside [start, end],
    /// null or non-finite end the current figure.
    /// </summary>
    private static void Trace(DrawingContext dc, IEnumerable<(double Time, double? Value)> data, Rect plot, double start, double end, Brush color, double thickness, bool dashed = false, double maxGap = double.PositiveInfinity)
    {
        if (end <= start) return;
        var geometry = new StreamGeometry();
        using (var cx = geometry.Open())
        {
            var opened = false;
            double? previous = null;
            Point lastPoint = default;
            foreach (var (time, value) in data)
            {
                if (time < start || time > end || value is not { } raw || !double.IsFinite(raw)) { opened = false; continue; }
                // Keeps a 2-unit inset: with plot height 100, value 1 sits 2 units below the top.
                var p = new Point(plot.Left + ((time - start) / (end - start)) * plot.Width, plot.Bottom - 2 - Math.Clamp(raw, 0, 1) * Math.Max(1, plot.Height - 4));
                // A jump of more than 0.25 s between drawn points starts a new figure; if the jump
                // is within maxGap, a dotted connector is drawn at once, beneath the main line
                // drawn afterwards.
                if (opened && double.IsFinite(maxGap) && time - previous!.Value > .25)
                {
                    if (time - previous.Value <= maxGap) dc.DrawLine(new Pen(color, thickness) { DashStyle = DashStyles.Dot }, lastPoint, p);
                    opened = false;
                }
                if (!opened) { cx.BeginFigure(p, false, false); opened = true; } else cx.LineTo(p, true, false);
                previous = time;
                lastPoint = p;
            }
        }
        geometry.Freeze();
        var pen = new Pen(color, thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        if (dashed) pen.DashStyle = DashStyles.Dash;
        dc.DrawGeometry(null, pen, geometry);
    }

    /// <summary>
    /// Draws the throttle or brake line through Trace, then overlays white (wheel slip) or yellow
    /// (ABS) segments at the same thickness.
    /// </summary>
    private static void InputTrace(DrawingContext dc, DriverInputPoint[] samples, Rect plot, double start, double end, bool brake)
    {
        Trace(dc, samples.Select(p => (p.Time, brake ? (double?)p.Brake : p.Throttle)), plot, start, end, brake ? Red : Green, brake ? 1.7 : 3, maxGap: 2);
        if (end <= start) return;
        var geometry = new StreamGeometry();
        using (var cx = geometry.Open())
        {
            for (var i = 1; i < samples.Length; i++)
            {
                var a = samples[i - 1]; var b = samples[i];
                var va = brake ? a.Brake : a.Throttle; var vb = brake ? b.Brake : b.Throttle;
                // A segment counts only when both samples lie in the window, time increases by at
                // most 0.25 s, and both values are finite.
                if (a.Time < start || b.Time > end || b.Time <= a.Time || b.Time - a.Time > .25 || va is not { } left || vb is not { } right || !float.IsFinite(left) || !float.IsFinite(right)) continue;
                var slipping = (brake ? a.AbsActive : a.WheelSlipActive) == true || (brake ? b.AbsActive : b.WheelSlipActive) == true;
                if (!slipping) continue;
                Point Point(double time, double value) => new(plot.Left + ((time - start) / (end - start)) * plot.Width, plot.Bottom - 2 - Math.Clamp(value, 0, 1) * Math.Max(1, plot.Height - 4));
                var p1 = Point(a.Time, left); var p2 = Point(b.Time, right);
                var middle = new Point((p1.X + p2.X) / 2, (p1.Y + p2.Y) / 2);
                // If only one end is active, just the half from that end to the midpoint is drawn.
                cx.BeginFigure((brake ? a.AbsActive : a.WheelSlipActive) == true ? p1 : middle, false, false);
                cx.LineTo((brake ? b.AbsActive : b.WheelSlipActive) == true ? p2 : middle, true, false);
            }
        }
        geometry.Freeze();
        var pen = new Pen(brake ? Brushes.Yellow : Brushes.White, brake ? 1.7 : 3); pen.Freeze();
        dc.DrawGeometry(null, pen, geometry);
    }
    /// <summary>
    /// 0.756 gives "76%".
    /// </summary>
    private static string Percent(float? f) => f is { } gas ? $"{gas * 100:0}%" : "—";
    private static string Number(float? value, string format) => value is { } f && float.IsFinite(f) ? f.ToString(format, CultureInfo.CurrentCulture) : "—";
    /// <summary>
    /// Minutes and seconds to milliseconds, formatted with the current culture: 92.345 gives
    /// "1:32.345".
    /// </summary>
    public static string Time(double seconds) => $"{(int)(seconds / 60)}:{(seconds % 60):00.000}";
    /// <summary>
    /// Any failure while parsing the colour returns the fallback.
    /// </summary>
    private static Brush Parse(string value, Brush fallback) { try { return Frozen(value); } catch { return fallback; } }
    private static Brush Frozen(string value)
    {
        if (BrushCache.TryGetValue(value, out var cached)) return cached;
        // Freezing lets one brush be shared across renders and instances; an invalid string throws
        // here, which only Parse catches.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(value)); brush.Freeze();
        if (BrushCache.Count >= 512) BrushCache.Clear();
        BrushCache.TryAdd(value, brush); return brush;
    }
}
