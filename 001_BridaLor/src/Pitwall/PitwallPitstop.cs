using BridaLor.Vision.Telemetry;

namespace BridaLor.Pitwall;

/// <summary>The pit calculator's inputs for one car; null where nothing valid was entered.</summary>
public sealed record PitwallPitPlan
{
    public double? FuelLitres { get; init; }
    public double? FuelRate { get; init; }
    public double? TireSeconds { get; init; }
    public double? OverheadSeconds { get; init; }
    public double? LaneLossSeconds { get; init; }
    public bool ChangeTires { get; init; }
    public bool ParallelService { get; init; }
}

/// <summary>Standing time without and with tyres, and the whole loss of the planned stop; null where inputs are missing.</summary>
public sealed record PitwallStopTimes(double? WithoutTires, double? WithTires, double? LossSeconds);

/// <summary>
/// Where the car would rejoin: whether another car is within 3 s, whether cars without a track
/// position were left out, the nearest cars ahead and behind with their gaps, and the lap fraction.
/// </summary>
public sealed record PitwallRejoin(bool Traffic, bool Incomplete, int? AheadCar, double? AheadSeconds, int? BehindCar, double? BehindSeconds, double Percent);

public static class PitwallPitstop
{
    /// <summary>
    /// Fuelling takes litres / rate (no fuel, no time); the fixed overhead, empty meaning 0, adds to
    /// every stop. Tyres add their time, or run alongside fuelling with parallel service. The loss
    /// adds the pit lane loss to the standing time of the planned stop.
    /// </summary>
    public static PitwallStopTimes Calculate(PitwallPitPlan plan)
    {
        double overhead = plan.OverheadSeconds ?? 0;
        double? fuel = plan.FuelLitres == 0 ? 0 : plan.FuelLitres / plan.FuelRate;
        double? without = fuel + overhead;
        double? with = plan.ParallelService ? Math.Max(fuel ?? double.NaN, plan.TireSeconds ?? double.NaN) + overhead : fuel + plan.TireSeconds + overhead;
        if (with is { } w && double.IsNaN(w)) with = null;
        double? loss = plan.LaneLossSeconds + (plan.ChangeTires ? with : without);
        return new(without, with, loss);
    }

    /// <summary>The car's progress in laps (lap + lap fraction), when the frame has both.</summary>
    public static bool TryProgress(VisionTelemetryFrame frame, int car, out double progress)
    {
        progress = double.NaN;
        if (frame.CarLap is not { } laps || frame.CarLapDistancePercent is not { } percents ||
            (uint)car >= laps.Length || (uint)car >= percents.Length || laps[car] < 0 ||
            !float.IsFinite(percents[car]) || percents[car] is < 0 or > 1)
            return false;
        progress = laps[car] + percents[car];
        return true;
    }

    /// <summary>
    /// Predicts where the car rejoins after losing the given seconds, assuming every car keeps the
    /// reference lap time: the car falls back by the loss, and the other cars on track are placed
    /// around that point by their lap fraction. Null without a loss, a valid reference, a live
    /// frame at most 2 s old, or a track position of the car outside the pit road.
    /// </summary>
    public static PitwallRejoin? Predict(VisionSessionSnapshot session, VisionTelemetryFrame frame, int car, double? loss, double reference, DateTime now)
    {
        if (loss is not { } lost || !double.IsFinite(lost) || lost < 0 || !PitwallModel.ValidLap(reference) || !frame.IsConnected ||
            now - frame.TimestampUtc > TimeSpan.FromSeconds(2) || frame.CarLapDistancePercent is not { } percents ||
            !Position(percents, car, out double own) || frame.OnPitRoad is { } pits && (uint)car < pits.Length && pits[car])
            return null;
        double point = own * reference - lost;
        point = (point % reference + reference) % reference;
        bool incomplete = false;
        int? aheadCar = null, behindCar = null;
        double? ahead = null, behind = null;
        foreach (var driver in session.Drivers.Values)
        {
            if (driver.CarIdx == car || driver.IsPaceCar || driver.IsSpectator) continue;
            if (!Position(percents, driver.CarIdx, out double other)) { incomplete = true; continue; }
            if (frame.CarTrackSurface is { } surfaces && (uint)driver.CarIdx < surfaces.Length && surfaces[driver.CarIdx] < 0) continue;
            double gap = other * reference - point;
            gap = (gap % reference + reference) % reference;
            if (gap > reference / 2) gap -= reference;
            if (gap >= 0 && (ahead is null || gap < ahead)) { ahead = gap; aheadCar = driver.CarIdx; }
            if (gap < 0 && (behind is null || -gap < behind)) { behind = -gap; behindCar = driver.CarIdx; }
        }
        bool traffic = ahead < 3 || behind < 3;
        return new(traffic, incomplete, aheadCar, ahead, behindCar, behind, point / reference);
    }

    private static bool Position(float[] percents, int car, out double percent)
    {
        percent = (uint)car < percents.Length ? percents[car] : double.NaN;
        return double.IsFinite(percent) && percent is >= 0 and <= 1;
    }
}
