/*
 * Derives a speed in km/h from two lap-position samples and rejects any reading that is
 * non-finite, too far apart in time or implausibly fast.
 */
namespace DalraTor;

public static class TelemetryMotionPolicy
{
    public const double MaximumSampleGapSeconds = 0.75;
    public const double MaximumPlausibleSpeedKph = 500;

    public static bool TryCalculateSpeed(
        double previousDistance,
        double previousTime,
        double distance,
        double sessionTime,
        double trackLengthKm,
        out double speedKph)
    {
        speedKph = 0;
        if (!double.IsFinite(previousDistance) || !double.IsFinite(previousTime) ||
            !double.IsFinite(distance) || !double.IsFinite(sessionTime) ||
            !double.IsFinite(trackLengthKm) || trackLengthKm <= 0.1)
        {
            return false;
        }

        var elapsed = sessionTime - previousTime;
        if (elapsed <= 0 || elapsed > MaximumSampleGapSeconds)
        {
            return false;
        }

        var distanceDelta = distance - previousDistance;
        // Positions are lap fractions, and a drop of more than half a lap is taken as crossing the
        // line. From 0.999 to 0.001 the delta is 0.002; over 0.1 s on a 5 km track that gives
        // 0.002 * 5 / 0.1 * 3600 = 360 km/h.
        if (distanceDelta < -0.5)
        {
            distanceDelta += 1;
        }
        // Backward moves and jumps of a quarter lap or more between samples are rejected.
        if (distanceDelta < 0 || distanceDelta >= 0.25)
        {
            return false;
        }

        var candidate = distanceDelta * trackLengthKm / elapsed * 3600;
        if (!double.IsFinite(candidate) || candidate < 0 || candidate > MaximumPlausibleSpeedKph)
        {
            return false;
        }

        speedKph = candidate;
        return true;
    }
}
