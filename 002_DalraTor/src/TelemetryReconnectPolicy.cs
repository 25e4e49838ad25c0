/*
 * The retry delay doubles per failure from 1 s: 1, 2, 4, 8, then capped at 10 s; negative counts
 * give 1 s.
 */
namespace DalraTor;

public static class TelemetryReconnectPolicy
{
    public static TimeSpan DelayAfterFailure(int consecutiveFailures)
    {
        var exponent = Math.Clamp(consecutiveFailures, 0, 4);
        return TimeSpan.FromSeconds(Math.Min(10, 1 << exponent));
    }
}
