using BridaLor.Vision.Telemetry;

namespace BridaLor.Vision.Fuel;

public sealed record FuelSnapshot(
    bool IsConnected, bool IsOnPitRoad, bool IsRaceSession, double CurrentFuelLiters, double FuelLevelPercent,
    double AverageConsumptionLiters, double LastLapConsumptionLiters, double FuelLapsRemaining, double RefuelLiters,
    bool HasConsumptionData, bool HasSessionTarget, int SampleCount, double ReserveLaps)
{
    public static FuelSnapshot Disconnected { get; } = new(false, false, false, 0, 0, 0, 0, 0, 0, false, false, 0, 0);
}

/// <summary>
/// Measures the fuel used on each full green lap and works out the laps the tank lasts and, in a
/// race, what must be added to finish with the reserve.
/// </summary>
public sealed class FuelCalculator
{
    private const int MaximumSamples = 5;
    private readonly List<double> _samples = [];
    private int _lapCompleted = -1;
    private double _lapStartFuel = double.NaN;
    private bool _lapClean;
    private string _identity = string.Empty;

    public FuelSnapshot Calculate(VisionTelemetryFrame frame, VisionSessionSnapshot session, double reserveLaps)
    {
        if (!frame.IsConnected)
        {
            return FuelSnapshot.Disconnected;
        }

        if (_identity != session.SessionIdentity)
        {
            _identity = session.SessionIdentity;
            _samples.Clear();
            _lapCompleted = -1;
        }

        double fuel = frame.FuelLevel;
        if (frame.LapCompleted != _lapCompleted)
        {
            // A lap counts only when it followed the one before, was driven off pit road and used
            // a plausible amount of fuel (no refuelling in between).
            double used = _lapStartFuel - fuel;
            if (_lapCompleted >= 0 && frame.LapCompleted == _lapCompleted + 1 && _lapClean && used > 0.01 && used < 50)
            {
                _samples.Add(used);
                if (_samples.Count > MaximumSamples) _samples.RemoveAt(0);
            }

            _lapCompleted = frame.LapCompleted;
            _lapStartFuel = fuel;
            _lapClean = !frame.PlayerOnPitRoad;
        }

        if (frame.PlayerOnPitRoad || fuel > _lapStartFuel + 0.05)
        {
            _lapClean = false;
        }

        bool hasData = _samples.Count > 0;
        double average = hasData ? _samples.Average() : 0;
        double lapsLeft = hasData && average > 0 ? fuel / average : 0;
        double lapsToGo = LapsToGo(frame, session);
        bool hasTarget = session.IsRaceSession && lapsToGo > 0;
        double refuel = hasTarget && hasData ? Math.Max(0, (lapsToGo + Math.Max(0, reserveLaps)) * average - fuel) : 0;
        return new FuelSnapshot(true, frame.PlayerOnPitRoad, session.IsRaceSession, fuel, frame.FuelLevelPercent * 100, average,
            hasData ? _samples[^1] : 0, lapsLeft, refuel, hasData, hasTarget, _samples.Count, hasTarget ? lapsLeft - lapsToGo : 0);
    }

    /// <summary>
    /// Laps still to drive, the current one counted by what is left of it: from the lap count of a
    /// lap race, or from the time left at the player's pace in a timed race; 0 when unknown.
    /// </summary>
    private static double LapsToGo(VisionTelemetryFrame frame, VisionSessionSnapshot session)
    {
        double leftOfLap = 1 - Math.Clamp(frame.LapDistancePercent, 0, 1);
        if (frame.SessionLapsRemaining is > 0 and < 32767)
        {
            return frame.SessionLapsRemaining - 1 + leftOfLap;
        }

        double pace = session.Drivers.TryGetValue(frame.PlayerCarIdx, out var me) && me.EstimatedLapTimeSeconds > 1 ? me.EstimatedLapTimeSeconds : 0;
        return pace > 0 && frame.SessionTimeRemaining is > 0 and < 604800 ? Math.Ceiling(frame.SessionTimeRemaining / pace + frame.LapDistancePercent) - frame.LapDistancePercent : 0;
    }
}
