/*
 * Checks a race control snapshot against fixed bounds before it is accepted. The snapshot must be
 * non-null, connected and carry at most 256 cars; then every session field and every car field
 * must fall inside its range. Text must be non-null, within its length bounds and free of control
 * characters, and doubles must also be finite. A single failing field rejects the whole snapshot.
 */
namespace DalraTor;

/// <summary>
/// Bounded validation of race control snapshots.
/// The limits prevent unbounded telemetry allocation.
/// </summary>
public static class RaceSnapshotTransportPolicy
{
    public const int MaximumCars = 256;

    public static bool IsValid(RaceControlSnapshot? snapshot)
    {
        if (snapshot is null || !snapshot.IsConnected || snapshot.Cars is null ||
            snapshot.Cars.Count > MaximumCars)
            return false;
        // Only TrackName needs at least one character; the other text fields may be empty but
        // never null.
        if (!Text(snapshot.TrackName, 1, 160) || !Text(snapshot.TrackMapKey, 0, 160) ||
            !Text(snapshot.SessionKey, 0, 240) || !Text(snapshot.SessionState, 0, 80) ||
            !Text(snapshot.SessionFlags, 0, 120) || !Text(snapshot.PaceMode, 0, 80) ||
            snapshot.TrackTurnCount is < 0 or > 200 ||
            snapshot.SessionNumber is < 0 or > 10_000 ||
            !Finite(snapshot.SessionTime, -1, 2_000_000) ||
            !Finite(snapshot.SessionTimeRemaining, -1, 2_000_000) ||
            snapshot.SessionLapsRemaining is < -1 or > 1_000_000)
            return false;

        foreach (var car in snapshot.Cars)
        {
            // LapDistance is accepted anywhere from -1 to 2, so values slightly past one lap still
            // pass.
            if (car.CarIdx is < 0 or > 10_000 || !Text(car.Number, 0, 8) ||
                !Text(car.Driver, 0, 100) || !Text(car.CarClass, 0, 100) ||
                car.Position is < 0 or > 10_000 ||
                car.ClassPosition is < 0 or > 10_000 ||
                car.Lap is < -1 or > 1_000_000 ||
                !Finite(car.LapDistance, -1, 2) ||
                car.TrackLocation is < -1 or > 100 ||
                !Finite(car.SpeedKph, -10, 1000) ||
                !Finite(car.LastLapTime, -1, 1_000_000) ||
                !Finite(car.BestLapTime, -1, 1_000_000) ||
                !Finite(car.F2Time, -1, 1_000_000) ||
                car.FastRepairsUsed is < 0 or > 1_000)
                return false;
        }
        return true;
    }

    /// <summary>
    /// double.IsFinite turns NaN and both infinities into a rejection before the range test.
    /// </summary>
    private static bool Finite(double value, double minimum, double maximum) =>
        double.IsFinite(value) && value >= minimum && value <= maximum;

    /// <summary>
    /// Length counts UTF-16 code units; any control character such as a tab or newline fails the
    /// check.
    /// </summary>
    private static bool Text(string? value, int minimum, int maximum) =>
        value is not null && value.Length >= minimum && value.Length <= maximum &&
        !value.Any(char.IsControl);
}
