/*
 * Tracks each car's pit state from frame to frame. Update must see the frames in order, because an
 * out lap starts on the change from on pit road in the previous frame to off it in the current
 * one. IsOutLap then answers from the state that Update has kept.
 */
using BridaLor.Vision.Telemetry;

namespace BridaLor.Vision.Relative;

/// <summary>
/// Marks a car as on its out lap from leaving pit road until it starts its next lap.
/// </summary>
public sealed class VisionPitStatusTracker
{
    private readonly Dictionary<int, bool> _wasOnPitRoad = [];
    private readonly Dictionary<int, int> _outLap = [];

    public void Update(VisionTelemetryFrame frame)
    {
        // Losing the connection or the pit-road array forgets all history, so a car already out on
        // track is not marked after reconnecting.
        if (!frame.IsConnected || frame.OnPitRoad == null)
        {
            _wasOnPitRoad.Clear();
            _outLap.Clear();
            return;
        }

        for (int carIdx = 0; carIdx < frame.OnPitRoad.Length; carIdx++)
        {
            bool onPitRoad = frame.OnPitRoad[carIdx];
            int lap = frame.CarLap != null && carIdx < frame.CarLap.Length ? frame.CarLap[carIdx] : -1;
            if (onPitRoad)
            {
                // Being on pit road again ends any out lap.
                _outLap.Remove(carIdx);
            }
            else if (_wasOnPitRoad.GetValueOrDefault(carIdx))
            {
                // The frame in which the car leaves pit road records its lap. Example: a car that
                // exits on lap 7 stays flagged until its CarLap reads 8.
                _outLap[carIdx] = lap;
            }
            else if (_outLap.TryGetValue(carIdx, out int exitLap) && lap > exitLap)
            {
                _outLap.Remove(carIdx);
            }

            _wasOnPitRoad[carIdx] = onPitRoad;
        }
    }

    public bool IsOutLap(int carIdx) => _outLap.ContainsKey(carIdx);
}
