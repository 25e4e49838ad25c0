using System.IO;
using System.Net.WebSockets;
using System.Text.Json;
using BridaLor.Services;

namespace BridaLor.Pitwall;

public sealed partial class PitwallTeamClient
{
    /// <summary>
    /// The server's base address for planned rooms; App sets it from the settings
    /// (TeamServerAddress).
    /// </summary>
    public static string ServerAddress { get; set; } = "https://teamserver.example";

    /// <summary>
    /// Reads the room states the server pushes (at least 10 per second). A pit order for this
    /// member's car comes inside the state and repeats until answered: each order is handed to
    /// PitCommandHandler once, and its result ("sent", "rejected", "failed") goes back as
    /// "pit-result". Without a handler the order is rejected.
    /// </summary>
    async Task Receive(ClientWebSocket socket, CancellationTokenSource cts)
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (true)
            {
                var result = await socket.ReceiveAsync(buffer, cts.Token);
                if (result.MessageType == WebSocketMessageType.Close) return;
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                var state = JsonSerializer.Deserialize<TeamState>(message.GetBuffer().AsSpan(0, (int)message.Length), _json);
                message.SetLength(0);
                if (state is null) continue;
                Volatile.Write(ref _state, state);
                Interlocked.Exchange(ref _receivedTicks, DateTime.UtcNow.Ticks);
                if (state.PitDelivery is { Request: { } request } delivery && request.Id != _lastPitDelivery)
                {
                    _lastPitDelivery = request.Id;
                    string status;
                    try { status = PitCommandHandler?.Invoke(delivery, state) ?? "rejected"; }
                    catch (Exception ex) { DebugLogger.Log("Boxenauftrag fehlgeschlagen: " + ex.Message); status = "failed"; }
                    await Send(new TeamCommand("pit-result", null, notes: status, pitRequest: request), socket, cts.Token);
                }
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException or JsonException) { }
        finally { cts.Cancel(); socket.Abort(); }
    }
}
