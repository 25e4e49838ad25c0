/*
 * Contract for a source that raises vision telemetry frames and session snapshots.
 */
namespace BridaLor.Vision.Telemetry;

public interface IVisionTelemetryProvider
{
    event Action<VisionTelemetryFrame>? VisionTelemetryUpdated;

    event Action<VisionSessionSnapshot>? VisionSessionUpdated;
}
