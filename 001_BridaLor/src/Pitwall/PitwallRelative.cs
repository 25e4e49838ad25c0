using BridaLor.Vision.Relative;
using BridaLor.Vision.Telemetry;

namespace BridaLor.Pitwall;

/// <summary>
/// The relative around the pit wall's focus car: Vision's RelativeCalculator with the focus car as
/// its reference, seven rows. Empty without a focus car or with a frame more than 2 s old.
/// </summary>
public sealed class PitwallRelative
{
    private readonly RelativeCalculator _calculator = new();

    public RelativeSnapshot Capture(VisionSessionSnapshot session, VisionTelemetryFrame frame, int car, DateTime now)
    {
        if (car < 0 || now - frame.TimestampUtc > TimeSpan.FromSeconds(2)) return RelativeSnapshot.Disconnected;
        // The calculator takes the player's car as reference when the camera shows it; the player's
        // pit box only belongs to the real player car.
        _calculator.UpdateSession(car == session.PlayerCarIdx ? session : session with { PlayerCarIdx = car, PlayerPitTrackDistancePercent = -1 });
        return _calculator.Calculate(frame with { PlayerCarIdx = car, CameraCarIdx = car }, 7);
    }
}
