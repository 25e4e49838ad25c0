/*
 * Serves rendered frames to a browser over HTTP on loopback. Start opens the listener and an
 * accept loop. Each accepted connection gets one request, handled within 15 seconds: the answer is
 * the page, the latest frame from the supplied callback, or an error, and then the connection is
 * closed. Dispose cancels the loop and stops the listener.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DalraTor;

/// <summary>
/// Serves the program output to an OBS browser source over plain HTTP on loopback only, one request
/// per connection: a page at the root that reloads the latest frame, and that frame as PNG.
/// </summary>
public sealed class BroadcastBrowserSourceServer : IDisposable
{
    /// <summary>
    /// The page requests frame.png with the current time as the query, so no cached copy is used.
    /// It swaps the image only after it has loaded, then polls again after 100 ms, or after 500 ms
    /// on an error such as the 503 sent before the first frame.
    /// </summary>
    private static readonly byte[] Page = Encoding.UTF8.GetBytes(
        "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><style>html,body{margin:0;background:transparent;overflow:hidden}" +
        "img{width:100vw;height:100vh;object-fit:contain}</style></head><body><img id=\"f\" alt=\"\"><script>" +
        "const f=document.getElementById('f');function n(){const i=new Image();i.onload=()=>{f.src=i.src;setTimeout(n,100)};" +
        "i.onerror=()=>setTimeout(n,500);i.src='frame.png?'+Date.now()}n();</script></body></html>");

    /// <summary>
    /// Returns the latest PNG bytes, or null when none exist yet; it is called once per frame
    /// request.
    /// </summary>
    private readonly Func<byte[]?> _frame;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>At most eight requests are handled at once, as in the Vision browser source.</summary>
    private readonly SemaphoreSlim _clients = new(8);
    private TcpListener? _listener;

    public string Url { get; private set; } = "";

    public BroadcastBrowserSourceServer(Func<byte[]?> frame) => _frame = frame;

    public void Start(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        // Allows a backlog of eight pending connections. The URL uses the port actually bound, so
        // a port of 0 yields the one the system chose.
        _listener.Start(8);
        Url = $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/";
        // The accept loop runs unawaited; the errors it gets on shutdown are swallowed inside it.
        _ = AcceptAsync(_listener);
    }

    private async Task AcceptAsync(TcpListener listener)
    {
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(_stop.Token);
                // A slot is taken without waiting. When all eight are busy, the connection is
                // closed at once instead of being queued; HandleAsync releases the slot.
                if (!_clients.Wait(0))
                {
                    client.Dispose();
                    continue;
                }
                _ = HandleAsync(client);
            }
        }
        catch (OperationCanceledException) { }
        catch (SocketException) when (_stop.IsCancellationRequested) { }
        catch (ObjectDisposedException) { }
    }

    private async Task HandleAsync(TcpClient client)
    {
        // One timeout covers both reading the request and writing the answer.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        try
        {
            var stream = client.GetStream();
            var request = new List<byte>(1024);
            var buffer = new byte[512];
            // Reads until the first line break, because only the request line is parsed and
            // headers are ignored. A closed connection or more than 8192 bytes ends the request
            // without an answer.
            while (!request.Contains((byte)'\n'))
            {
                int length = await stream.ReadAsync(buffer, timeout.Token);
                if (length == 0 || request.Count + length > 8192) return;
                request.AddRange(buffer.AsSpan(0, length));
            }
            // For example, "GET /frame.png?123 HTTP/1.1" splits into method, target and version.
            // Anything other than three parts with GET or HEAD gets a 400.
            var parts = Encoding.ASCII.GetString(request.ToArray()).Split("\r\n")[0].Split(' ');
            if (parts.Length != 3 || parts[0] is not ("GET" or "HEAD"))
            {
                await Send(stream, 400, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Bad request"), timeout.Token);
                return;
            }
            // The cache-busting query the page appends is ignored.
            var path = parts[1].Split('?', '#')[0];
            if (path is "/" or "/index.html")
                await Send(stream, 200, "text/html; charset=utf-8", Page, timeout.Token);
            else if (path == "/frame.png")
            {
                // Before the first rendered frame there is nothing to show yet.
                var frame = _frame();
                if (frame is null) await Send(stream, 503, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("No frame"), timeout.Token);
                else await Send(stream, 200, "image/png", frame, timeout.Token);
            }
            else await Send(stream, 404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Not found"), timeout.Token);
        }
        catch { }
        finally
        {
            // Every handled connection gives its slot back, whatever the outcome.
            _clients.Release();
            client.Dispose();
        }
    }

    private static async Task Send(Stream stream, int status, string type, byte[] body, CancellationToken token)
    {
        // Every status other than 200 is labelled "Error". Connection: close matches the
        // one-request-per-connection handling.
        var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {(status == 200 ? "OK" : "Error")}\r\n" +
            $"Content-Type: {type}\r\nContent-Length: {body.Length}\r\n" +
            "Cache-Control: no-store\r\nConnection: close\r\nX-Content-Type-Options: nosniff\r\n\r\n");
        await stream.WriteAsync(head, token);
        await stream.WriteAsync(body, token);
    }

    public void Dispose()
    {
        // Cancelling ends the accept wait, and stopping the listener makes any pending accept
        // fail, which the loop swallows.
        _stop.Cancel();
        _listener?.Stop();
    }
}
