// Stand-in for the SVappsLAB.iRacingTelemetrySDK package (not served): the telemetry client. The
// simulator cannot be had here, so Monitor delivers nothing and waits until it is cancelled,
// unless data is handed in through TelemetryFeed; TelemetryFeed.Close ends it as a lost sim would.
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using SVappsLAB.iRacingTelemetrySDK.SimControl;

namespace SVappsLAB.iRacingTelemetrySDK;

/// <summary>Options for reading a recorded telemetry file instead of the live simulator.</summary>
public class IBTOptions
{
}

public class TelemetryHandlers<T>
{
    public Func<T, Task>? OnTelemetryUpdate { get; init; }
    public Func<TelemetrySessionInfo, Task>? OnSessionInfoUpdate { get; init; }
    public Func<Exception, Task>? OnError { get; init; }
}

public interface ITelemetryClient<T> : IAsyncDisposable
{
    ISimController SimControl { get; }

    Task Monitor(TelemetryHandlers<T> handlers, CancellationToken cancellationToken);
}

public static class TelemetryClient<T>
{
    public static ITelemetryClient<T> Create(ILogger logger, IBTOptions? options) => new Client();

    private sealed class Client : ITelemetryClient<T>
    {
        public ISimController SimControl { get; } = new RecordingSimController();

        public async Task Monitor(TelemetryHandlers<T> handlers, CancellationToken cancellationToken)
        {
            while (true)
            {
                switch (await TelemetryFeed.Items.Reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    case T telemetry when handlers.OnTelemetryUpdate != null:
                        await handlers.OnTelemetryUpdate(telemetry).ConfigureAwait(false);
                        break;
                    case TelemetrySessionInfo session when handlers.OnSessionInfoUpdate != null:
                        await handlers.OnSessionInfoUpdate(session).ConfigureAwait(false);
                        break;
                    case Exception error when handlers.OnError != null:
                        await handlers.OnError(error).ConfigureAwait(false);
                        break;
                    case TelemetryFeed.Closed:
                        return;
                }
            }
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}

/// <summary>
/// The one way in: a caller hands the running client telemetry samples, session info and errors,
/// or closes the sim; the sim-control calls every client sent are kept in SimControlCalls.
/// </summary>
public static class TelemetryFeed
{
    internal sealed class Closed
    {
    }

    internal static readonly Channel<object> Items = Channel.CreateUnbounded<object>();
    private static readonly List<string> Calls = new();

    public static void Send(object telemetryOrSessionInfoOrError) => Items.Writer.TryWrite(telemetryOrSessionInfoOrError);

    public static void Close() => Items.Writer.TryWrite(new Closed());

    public static IReadOnlyList<string> SimControlCalls
    {
        get { lock (Calls) return Calls.ToArray(); }
    }

    internal static void Record(string call)
    {
        lock (Calls) Calls.Add(call);
    }
}
