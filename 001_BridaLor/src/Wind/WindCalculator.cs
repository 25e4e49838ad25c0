/*
 * Turns vehicle speed, a requested power and stored settings into whole-number fan percentages
 * from 0 to 100. Speed-based power is chosen by mode: either a linear ramp up to a maximum speed
 * or interpolation along a sorted manual curve. That value is then clamped into the configured
 * minimum/maximum window and may be raised to an ignition floor. The fan methods scale a request
 * by a per-side ceiling, and the static methods step a level up or down inside its own window.
 * Every public method throws ArgumentNullException on null settings and clamps its inputs, so bad
 * settings cannot push a result outside 0..100.
 */
using BridaLor.Settings;

namespace BridaLor.Wind;

public static class WindCalculator
{
    public static int CalculateSpeedBasedPower(double speedKmh, WindSettings settings)
    {
        if (settings is null)
        {
            throw new ArgumentNullException(nameof(settings));
        }

        // Negative speeds are treated as standing still.
        var safeSpeed = Math.Max(0, speedKmh);

        // An unknown mode gives 0, which the window clamp below can still raise to the configured
        // minimum.
        var requestedPower = settings.SpeedBasedMode switch
        {
            SpeedBasedWindMode.Automatic => CalculateAutomaticPower(safeSpeed, settings),
            SpeedBasedWindMode.ManualCurve => CalculateManualCurvePower(safeSpeed, settings.ManualCurvePoints),
            _ => 0
        };

        var minimumPower = Math.Clamp(settings.SpeedBasedMinimumPower, 0, 100);
        // The maximum is clamped against the minimum so that min ≤ max. Math.Clamp throws
        // ArgumentException on an inverted range, so this order of steps matters.
        var maximumPower = Math.Clamp(settings.SpeedBasedMaximumPower, minimumPower, 100);

        // Curve output is also forced into this window. For example, a curve value of 10 with a
        // minimum of 20 becomes 20.
        requestedPower = Math.Clamp(requestedPower, minimumPower, maximumPower);

        if (!settings.IgnitionEnabled)
        {
            return requestedPower;
        }

        // The ignition floor can never exceed the maximum. Requested 15 with ignition 30 and max
        // 80 gives 30, while ignition 90 with max 80 gives 80.
        var ignitionPower = Math.Clamp(settings.IgnitionPower, 0, maximumPower);

        return Math.Max(requestedPower, ignitionPower);
    }

    public static int CalculateLeftFanPower(int requestedPower, WindSettings settings)
    {
        if (settings is null)
        {
            throw new ArgumentNullException(nameof(settings));
        }

        // For example, a request of 60 with a left ceiling of 50 scales to 30.
        var safeRequestedPower = Math.Clamp(requestedPower, 0, 100);
        var maximumFanPower = Math.Clamp(settings.LeftFanMaximumPower, 0, 100);

        return ScalePower(safeRequestedPower, maximumFanPower);
    }

    public static int CalculateRightFanPower(int requestedPower, WindSettings settings)
    {
        if (settings is null)
        {
            throw new ArgumentNullException(nameof(settings));
        }

        var safeRequestedPower = Math.Clamp(requestedPower, 0, 100);
        var maximumFanPower = Math.Clamp(settings.RightFanMaximumPower, 0, 100);

        return ScalePower(safeRequestedPower, maximumFanPower);
    }

    public static int IncreaseStaticPower(int currentPower, WindSettings settings)
    {
        if (settings is null)
        {
            throw new ArgumentNullException(nameof(settings));
        }

        var minimumPower = Math.Clamp(settings.StaticMinimumPower, 0, 100);
        var maximumPower = Math.Clamp(settings.StaticMaximumPower, minimumPower, 100);
        // The step is at least 1, so a call always moves the level unless it is already at a
        // bound.
        var step = Math.Clamp(settings.StaticPowerStep, 1, 100);

        // An out-of-window value snaps into the window before stepping. With min 20, max 80, step
        // 10 and current 5, the value goes 5 → 20 → 30.
        var safeCurrentPower = Math.Clamp(currentPower, minimumPower, maximumPower);

        return Math.Clamp(safeCurrentPower + step, minimumPower, maximumPower);
    }

    public static int DecreaseStaticPower(int currentPower, WindSettings settings)
    {
        if (settings is null)
        {
            throw new ArgumentNullException(nameof(settings));
        }

        var minimumPower = Math.Clamp(settings.StaticMinimumPower, 0, 100);
        var maximumPower = Math.Clamp(settings.StaticMaximumPower, minimumPower, 100);
        var step = Math.Clamp(settings.StaticPowerStep, 1, 100);

        var safeCurrentPower = Math.Clamp(currentPower, minimumPower, maximumPower);

        // Decreasing stops at the minimum: with min 20, 25 − 10 = 15 becomes 20.
        return Math.Clamp(safeCurrentPower - step, minimumPower, maximumPower);
    }

    private static int CalculateAutomaticPower(double speedKmh, WindSettings settings)
    {
        // Using at least 1 avoids dividing by zero or a negative number, and speeds above the
        // maximum saturate at 1.
        var maximumSpeed = Math.Max(1, settings.MaximumSpeedKmh);
        var minimumPower = Math.Clamp(settings.SpeedBasedMinimumPower, 0, 100);
        var maximumPower = Math.Clamp(settings.SpeedBasedMaximumPower, minimumPower, 100);

        var normalizedSpeed = Math.Clamp(speedKmh / maximumSpeed, 0, 1);

        // With min 20, max 80, maximum speed 200 and speed 100: normalized 0.5, so 20 + 0.5 × 60 =
        // 50. Math.Round rounds midpoints to even.
        var power = minimumPower + normalizedSpeed * (maximumPower - minimumPower);

        return (int)Math.Round(power);
    }

    private static int CalculateManualCurvePower(
        double speedKmh,
        IEnumerable<WindCurvePoint> curvePoints)
    {
        // A null collection becomes an empty list. Null points are dropped, and the rest are
        // sorted by speed so that segments run upward.
        var points = curvePoints
            ?.Where(point => point is not null)
            .OrderBy(point => point.SpeedKmh)
            .ToList()
            ?? [];

        if (points.Count == 0)
        {
            return 0;
        }

        // A single point gives constant power at every speed.
        if (points.Count == 1)
        {
            return Math.Clamp(points[0].PowerPercent, 0, 100);
        }

        var firstPoint = points[0];

        // Below the first point and above the last, the curve stays flat at that end point's
        // power.
        if (speedKmh <= firstPoint.SpeedKmh)
        {
            return Math.Clamp(firstPoint.PowerPercent, 0, 100);
        }

        var lastPoint = points[^1];

        if (speedKmh >= lastPoint.SpeedKmh)
        {
            return Math.Clamp(lastPoint.PowerPercent, 0, 100);
        }

        for (var index = 0; index < points.Count - 1; index++)
        {
            var lowerPoint = points[index];
            var upperPoint = points[index + 1];

            // Both segment ends are inclusive, so a speed exactly on an interior point matches the
            // earlier segment and still yields that point's power.
            if (speedKmh < lowerPoint.SpeedKmh || speedKmh > upperPoint.SpeedKmh)
            {
                continue;
            }

            var speedRange = upperPoint.SpeedKmh - lowerPoint.SpeedKmh;

            // A zero-width segment from duplicate speeds would divide by zero, so it takes the
            // upper point's power instead.
            if (speedRange <= 0)
            {
                return Math.Clamp(upperPoint.PowerPercent, 0, 100);
            }

            // With points (0,10) and (100,60) at speed 40: position 0.4, so 10 + 0.4 × 50 = 30.
            var normalizedPosition = (speedKmh - lowerPoint.SpeedKmh) / speedRange;

            var power = lowerPoint.PowerPercent +
                normalizedPosition * (upperPoint.PowerPercent - lowerPoint.PowerPercent);

            return Math.Clamp((int)Math.Round(power), 0, 100);
        }

        return 0;
    }

    private static int ScalePower(int requestedPower, int maximumFanPower)
    {
        // Dividing by 100.0 keeps the fraction that integer division would drop. For example, 33 ×
        // 50 / 100.0 = 16.5, which rounds to even as 16.
        var scaledPower = requestedPower * maximumFanPower / 100.0;

        return Math.Clamp((int)Math.Round(scaledPower), 0, 100);
    }
}
