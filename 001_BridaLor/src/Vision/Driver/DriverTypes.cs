using BridaLor.Vision.Telemetry;

namespace BridaLor.Vision.Driver;

/// <summary>The driver's inputs at one session time; pedals 0..1, steering in radians.</summary>
public readonly record struct DriverInputPoint(double Time, float? Throttle, float? Brake, float? Steering, float? Clutch,
    bool? WheelSlipActive, bool? AbsActive);

/// <summary>A finished lap; Reason says why it is not valid, Estimated that the time was not the sim's.</summary>
public sealed record DriverLap(int Number, double Seconds, bool Valid, string Reason, double? FuelUsed, bool Estimated);

/// <summary>Lap time at a lap distance (0..1).</summary>
public record struct LapTracePoint(double Distance, double Time);

public sealed record DriverWidgetSnapshot(VisionTelemetryFrame Frame, VisionSessionSnapshot Session,
    DriverInputPoint[] Inputs, DriverLap[] Laps, LapTracePoint[] CurrentTrace, LapTracePoint[] BestTrace,
    LapTracePoint[] LastTrace, long Revision)
{
    public static DriverWidgetSnapshot Empty { get; } = new(VisionTelemetryFrame.Disconnected,
        VisionSessionSnapshot.Empty, [], [], [], [], [], 0);

    /// <summary>The sim is connected and the driver on this machine sits in a car.</summary>
    public bool HasLocalCar => Frame.IsConnected && Frame.PlayerCarIdx >= 0 && Frame.LocalIsInCar == true;
}

public sealed record PitGuide(double SpeedKph, double? LimitKph, bool? Limiter, double? BoxMeters, bool InPitLane);

public sealed record TrafficCar(string Name, string Number, string ClassName, int Color, double GapSeconds);
