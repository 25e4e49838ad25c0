/*
 * A speed and power pair for the manual curve. Only the two-argument constructor clamps, so the
 * calculator clamps power again.
 */
namespace BridaLor.Wind;

public sealed class WindCurvePoint
{
    public int SpeedKmh { get; set; }

    public int PowerPercent { get; set; }

    public WindCurvePoint()
    {
    }

    public WindCurvePoint(int speedKmh, int powerPercent)
    {
        SpeedKmh = Math.Clamp(speedKmh, 0, 1000);
        PowerPercent = Math.Clamp(powerPercent, 0, 100);
    }
}
