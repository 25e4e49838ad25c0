/*
 * Contract for a game's telemetry source that is started and stopped and raises data and
 * connection events.
 */
namespace BridaLor.Telemetry;

public interface ITelemetryProvider : IAsyncDisposable
{
    string GameName { get; }

    bool IsRunning { get; }

    event Action<UnifiedTelemetryData>? TelemetryUpdated;

    event Action<bool>? ConnectionStateChanged;

    Task StartAsync(CancellationToken cancellationToken);

    Task StopAsync();
}
