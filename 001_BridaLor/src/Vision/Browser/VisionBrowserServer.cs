/*
 * Serves a small HTTP/1.1 endpoint on the loopback interface with two kinds of content under a
 * path prefix built from the constructor's key: three embedded page assets, and the latest
 * published JSON scene at the prefix plus "api/state". Publish swaps in an immutable record that
 * holds the JSON, its gzip form and an ETag, so each request handler reads one consistent snapshot
 * without locks. The constructor loads the assets, starts the listener and launches the accept
 * loop. The loop hands each connection to HandleAsync under an eight-slot semaphore, and each
 * handler answers one request and closes. HasViewer reports whether the state endpoint was polled
 * in the last three seconds, and Dispose stops the loop and the listener.
 */
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BridaLor.Vision.Browser;

public sealed class VisionBrowserServer : IDisposable
{
    public const int Port = 29764;

    private readonly TcpListener _listener = new(IPAddress.Loopback, Port);
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Caps concurrent handlers at eight; each accepted connection takes a slot that HandleAsync
    /// releases in its finally block.
    /// </summary>
    private readonly SemaphoreSlim _clients = new(8);
    private readonly string _prefix;
    /// <summary>
    /// Per-instance token in every published ETag, so revision numbers counting from 1 in a new
    /// instance never produce a tag equal to one from an earlier instance.
    /// </summary>
    private readonly string _session = Guid.NewGuid().ToString("N");
    private readonly Dictionary<string, (byte[] Body, string Type)> _assets = [];
    /// <summary>
    /// _revision numbers the published scenes; _lastRequest holds the Environment.TickCount64 value
    /// of the latest state request and is accessed only through Interlocked.
    /// </summary>
    private long _revision, _lastRequest;
    /// <summary>
    /// Until the first Publish, clients get a disabled scene with no widgets and the fixed tag
    /// "initial".
    /// </summary>
    private PublishedScene _state = new(
        "{\"enabled\":false,\"widgets\":[]}"u8.ToArray(),
        Compress("{\"enabled\":false,\"widgets\":[]}"u8.ToArray()),
        "\"initial\"");
    private sealed record PublishedScene(byte[] Json, byte[] Gzip, string ETag);

    private static byte[] Compress(byte[] json)
    {
        using var gzip = new MemoryStream();
        // Disposing the encoder before ToArray writes out the gzip trailer; leaveOpen keeps the
        // MemoryStream usable afterwards.
        using (var encoder = new GZipStream(gzip, CompressionLevel.Fastest, leaveOpen: true))
            encoder.Write(json);
        return gzip.ToArray();
    }

    /// <summary>
    /// Example: a poll at tick 10,000 read at tick 12,500 gives 2,500 ms, so true; at tick 13,000
    /// it gives 3,000, so false.
    /// </summary>
    public bool HasViewer => Environment.TickCount64 - Interlocked.Read(ref _lastRequest) < 3000;
    public string Url => $"http://127.0.0.1:{Port}{_prefix}";

    public VisionBrowserServer(string key)
    {
        // The key must be exactly 32 hexadecimal characters; it becomes the path segment that
        // every served URL must carry.
        if (key.Length != 32 || !key.All(Uri.IsHexDigit))
            throw new ArgumentException("Invalid browser-source key");
        _prefix = "/vision/" + key + "/";
        foreach (var asset in new[]
        {
            ("index.html", "text/html"),
            ("shared.js", "text/javascript"),
            ("shared.css", "text/css"),
        })
        {
            // Each asset is read fully into memory once; a missing resource makes the constructor
            // throw before the listener starts.
            using var stream = typeof(VisionBrowserServer).Assembly
                .GetManifestResourceStream("Calnevo.VisionBrowser." + asset.Item1)
                ?? throw new InvalidOperationException("Browser resources missing");
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            _assets[asset.Item1] = (copy.ToArray(), asset.Item2 + "; charset=utf-8");
        }
        // Backlog of eight pending connections, matching the handler limit.
        _listener.Start(8);
        _ = AcceptAsync();
    }

    public void Publish(byte[] json)
    {
        // Publishing the same bytes again does nothing, so the ETag stays the same and polling
        // clients keep getting 304.
        if (Volatile.Read(ref _state).Json.AsSpan().SequenceEqual(json))
            return;
        // The record is fully built before the volatile write, so readers see the old or the new
        // JSON, gzip and tag together; the third changed publish gets a tag ending in "-3".
        Volatile.Write(ref _state, new(json, Compress(json), $"\"{_session}-{Interlocked.Increment(ref _revision)}\""));
    }

    private async Task AcceptAsync()
    {
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                var client = await _listener.AcceptTcpClientAsync(_stop.Token);
                // Beyond the connection limit, rejecting the connection is safer
                // than letting a slow local client retain one task per attempt.
                if (!_clients.Wait(0))
                {
                    client.Dispose();
                    continue;
                }
                // Not awaited; from here the handler owns the client and the semaphore slot.
                _ = HandleAsync(client);
            }
        }
        catch (OperationCanceledException) { }
        catch (SocketException) when (_stop.IsCancellationRequested) { }
    }

    private async Task HandleAsync(TcpClient client)
    {
        // A 15-second budget shared by every read and write of this request.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        try
        {
            client.ReceiveTimeout = client.SendTimeout = 10_000;
            var stream = client.GetStream();
            var requestBytes = new List<byte>(1024);
            var buffer = new byte[512];
            // Reading stops once any newline has arrived, and only the bytes received by then are
            // parsed.
            while (!requestBytes.Contains((byte)'\n'))
            {
                int length = await stream.ReadAsync(buffer, timeout.Token);
                // A closed connection or more than 8192 request bytes ends the handler without a
                // response.
                if (length == 0 || requestBytes.Count + length > 8192)
                    return;
                requestBytes.AddRange(buffer.AsSpan(0, length));
            }
            var text = Encoding.ASCII.GetString(requestBytes.ToArray());
            var lines = text.Split("\r\n");
            var parts = lines[0].Split(' ');
            // Needs exactly method, target and version; targets with a query or fragment are
            // refused, so paths compare exactly.
            if (parts.Length != 3 || parts[0] is not ("GET" or "HEAD") || parts[1].IndexOfAny("?#".ToCharArray()) >= 0)
            {
                await Send(400, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Bad request"));
                return;
            }
            // Header lines stop at the first empty line and split at their first colon, so a value
            // like "host:port" stays whole.
            var headers = lines.Skip(1).TakeWhile(line => line.Length > 0).Where(l => l.Contains(':'))
                .Select(l => l.Split(':', 2)).ToArray();
            // Case-insensitive lookup of the first matching header; it returns "" when the header
            // is absent.
            string Header(string key) => headers.FirstOrDefault(h => h[0].Equals(key, StringComparison.OrdinalIgnoreCase))?[1].Trim() ?? "";
            if (parts[1] == _prefix + "api/state")
            {
                // Only state polls count towards HasViewer; asset requests do not.
                Interlocked.Exchange(ref _lastRequest, Environment.TickCount64);
                var scene = Volatile.Read(ref _state);
                // Exact string comparison with the quoted tag, so a list of tags or a weak tag
                // never matches.
                if (Header("If-None-Match") == scene.ETag)
                {
                    await Send(304, "application/json; charset=utf-8", [],
                        $"ETag: {scene.ETag}\r\nVary: Accept-Encoding\r\n");
                    return;
                }
                // HEAD requests and clients without gzip get the plain JSON; "deflate, gzip"
                // matches through its second entry once TrimStart removes the space.
                if (parts[0] == "HEAD" || !Header("Accept-Encoding").Split(',').Any(x =>
                    x.AsSpan().TrimStart().StartsWith("gzip", StringComparison.OrdinalIgnoreCase)))
                {
                    await Send(200, "application/json; charset=utf-8", scene.Json,
                        $"ETag: {scene.ETag}\r\nVary: Accept-Encoding\r\n");
                    return;
                }
                await Send(200, "application/json; charset=utf-8", scene.Gzip,
                    $"ETag: {scene.ETag}\r\nContent-Encoding: gzip\r\nVary: Accept-Encoding\r\n");
                return;
            }
            // The page itself is served at the bare prefix, the URL that Url gives.
            if (parts[1] == _prefix) parts[1] += "index.html";
            // Exact-path lookup; a default tuple with a null Body means no asset matched.
            var asset = _assets.FirstOrDefault(pair => parts[1] == _prefix + pair.Key).Value.Body != null
                ? _assets.First(pair => parts[1] == _prefix + pair.Key).Value
                : default;
            if (asset.Body == null)
            {
                await Send(404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Not found"));
                return;
            }
            await Send(200, asset.Type, asset.Body);

            // Each response closes the connection, disables caching and adds the same security
            // headers; statuses other than 200 and 304 get the reason phrase "Error".
            async Task Send(int status, string type, byte[] body, string extra = "")
            {
                var status_line = Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {(status == 200 ? "OK" : status == 304 ? "Not Modified" : "Error")}\r\n" +
                    $"Content-Type: {type}\r\nContent-Length: {body.Length}\r\n{extra}" +
                    "Cache-Control: no-store\r\nConnection: close\r\nX-Content-Type-Options: nosniff\r\n" +
                    "Referrer-Policy: no-referrer\r\n" +
                    "Content-Security-Policy: default-src 'self'; script-src 'self'; style-src 'self' 'unsafe-inline'; img-src 'self' data:; connect-src 'self'; frame-ancestors 'none'\r\n\r\n");
                await stream.WriteAsync(status_line, timeout.Token);
                await stream.WriteAsync(body, timeout.Token);
            }
        }
        catch { }
        finally
        {
            // Returns the slot that AcceptAsync took for this connection.
            _clients.Release();
            client.Dispose();
        }
    }

    public void Dispose()
    {
        // Cancelling first lets AcceptAsync treat the exception from the stopped listener as
        // shutdown.
        _stop.Cancel();
        _listener.Stop();
    }
}
