/*
 * Draws a dark panel and, on each render, plots three pedal channels from the History samples that
 * fall in a time window ending DelaySeconds (clamped to 0..10) before History.LastTime. Each line
 * segment joins two neighbouring samples and is skipped when either value is null or History
 * reports a break before the later one.
 */
using System.Windows;
using System.Windows.Media;

namespace BridaLor.Pitwall;

/// <summary>
/// Draws the followed driver's throttle (green), brake (red) and clutch (blue) over the last
/// WindowSeconds, ending DelaySeconds before the newest sample; a stream break is not bridged.
/// </summary>
public sealed class PitwallInputChart : FrameworkElement
{
    static readonly (Func<TeamDriverInputs, float?> Value, Pen Pen)[] Channels =
    [
        (s => s.Throttle, new Pen(Brushes.LimeGreen, 2)),
        (s => s.Brake, new Pen(Brushes.Red, 2)),
        (s => s.Clutch, new Pen(Brushes.DeepSkyBlue, 1.5)),
    ];

    public PitwallInputHistory History { get; } = new();
    public int WindowSeconds { get; set; } = 10;
    public double DelaySeconds { get; set; }

    public PitwallInputChart() { MinHeight = 120; }

    protected override void OnRender(DrawingContext dc)
    {
        var area = new Rect(RenderSize);
        dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(20, 22, 26)), null, area);
        if (area.Width < 10 || area.Height < 10 || History.Samples.Count < 2) return;
        // Example: LastTime 100, DelaySeconds 3 and WindowSeconds 10 give a window from 87 to 97.
        // A WindowSeconds of 0 or less still spans 1 second, so X never divides by zero.
        double end = History.LastTime - Math.Clamp(DelaySeconds, 0, 10), start = end - Math.Max(1, WindowSeconds);
        var samples = History.Samples.Where(s => s.SessionTime >= start && s.SessionTime <= end).ToArray();
        double X(double t) => (t - start) / (end - start) * area.Width;
        // Values are clamped to 0..1 inside a 4-pixel margin, so 1 maps to y = 4 and 0 maps to
        // Height - 4.
        double Y(float v) => area.Height - 4 - Math.Clamp(v, 0, 1) * (area.Height - 8);
        foreach (var (value, pen) in Channels)
            for (int i = 1; i < samples.Length; i++)
                if (value(samples[i - 1]) is { } a && value(samples[i]) is { } b && !History.BreakBefore(samples[i].SessionTime))
                    dc.DrawLine(pen, new Point(X(samples[i - 1].SessionTime), Y(a)), new Point(X(samples[i].SessionTime), Y(b)));
    }
}
