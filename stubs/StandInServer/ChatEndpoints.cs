// Stand-in for the stream chat services: Twitch chat (IRC over WebSocket) under /chat/twitch and the
// YouTube Data API's live chat under /chat/youtube/v3/. What viewers write is posted here:
// POST /chat/twitch/{channel} and POST /chat/youtube/{videoId} with {"author","text"}; a YouTube
// API key is valid once POST /chat/youtube/keys/{key} has registered it.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;

namespace StandInServer;

public static class ChatEndpoints
{
    private sealed record ChatPost(string Author, string Text);
    private sealed record Viewer(WebSocket Socket, SemaphoreSlim Gate) { public string? Channel { get; set; } }

    private static readonly ConcurrentDictionary<WebSocket, Viewer> TwitchViewers = new();
    private static readonly ConcurrentDictionary<string, List<object>> YouTubeChats = new();
    private static readonly ConcurrentDictionary<string, byte> YouTubeKeys = new();

    public static void Map(WebApplication app)
    {
        app.Map("/chat/twitch", async (HttpContext context) =>
        {
            if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
            var viewer = new Viewer(await context.WebSockets.AcceptWebSocketAsync(), new SemaphoreSlim(1));
            TwitchViewers[viewer.Socket] = viewer;
            var buffer = new byte[4096];
            try
            {
                while (viewer.Socket.State == WebSocketState.Open)
                {
                    var result = await viewer.Socket.ReceiveAsync(buffer, context.RequestAborted);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    foreach (var line in Encoding.UTF8.GetString(buffer, 0, result.Count).Split("\r\n", StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Twitch IRC also takes PASS, NICK and CAP REQ and answers with welcome
                        // numerics, ROOMSTATE and name lists. This stub ignores every line except
                        // JOIN and PING, and answers JOIN only with the echo.
                        if (line.StartsWith("JOIN #")) { viewer.Channel = line[6..].Trim(); await SendAsync(viewer, $":justinfan!justinfan@justinfan.tmi.twitch.tv JOIN #{viewer.Channel}"); }
                        else if (line.StartsWith("PING")) await SendAsync(viewer, "PONG" + line[4..]);
                    }
                }
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
            finally { TwitchViewers.TryRemove(viewer.Socket, out _); }
        });
        app.MapPost("/chat/twitch/{channel}", async (string channel, ChatPost post) =>
        {
            var viewers = TwitchViewers.Values.Where(v => string.Equals(v.Channel, channel, StringComparison.OrdinalIgnoreCase)).ToList();
            string login = post.Author.ToLowerInvariant();
            // This stub always sends tags, whereas Twitch adds them only on connections that
            // requested the twitch.tv/tags capability.
            foreach (var viewer in viewers)
                await SendAsync(viewer, $"@badges=;color=#1E90FF;display-name={post.Author} :{login}!{login}@{login}.tmi.twitch.tv PRIVMSG #{channel} :{post.Text}");
            return Results.Ok(new { delivered = viewers.Count });
        });

        app.MapPost("/chat/youtube/keys/{key}", (string key) => { YouTubeKeys[key] = 0; return Results.Ok(); });
        app.MapPost("/chat/youtube/{videoId}", (string videoId, ChatPost post) =>
        {
            var chat = YouTubeChats.GetOrAdd(videoId, _ => []);
            lock (chat) chat.Add(new { snippet = new { publishedAt = DateTimeOffset.UtcNow, displayMessage = post.Text }, authorDetails = new { displayName = post.Author, isChatOwner = false, isChatModerator = false, isChatSponsor = false } });
            return Results.Ok();
        });
        app.MapGet("/chat/youtube/v3/videos", (string? id, string? key) => !YouTubeKeys.ContainsKey(key ?? "")
            ? Results.BadRequest(new { error = new { message = "API key not valid." } })
            : Results.Ok(new { items = id is not null && YouTubeChats.ContainsKey(id) ? new object[] { new { id, liveStreamingDetails = new { activeLiveChatId = id } } } : [] }));
        app.MapGet("/chat/youtube/v3/liveChat/messages", (string liveChatId, string? key, string? pageToken) =>
        {
            if (!YouTubeKeys.ContainsKey(key ?? "")) return Results.StatusCode(403);
            if (!YouTubeChats.TryGetValue(liveChatId, out var chat)) return Results.NotFound();
            int from = int.TryParse(pageToken, out var start) ? start : 0;
            // Here the polling interval is fixed at 500 and the page token is just the message
            // count; YouTube varies the interval and returns opaque tokens.
            lock (chat) return Results.Ok(new { nextPageToken = chat.Count.ToString(), pollingIntervalMillis = 500, items = chat.Skip(from).ToArray() });
        });
    }

    private static async Task SendAsync(Viewer viewer, string line)
    {
        await viewer.Gate.WaitAsync();
        try { await viewer.Socket.SendAsync(Encoding.UTF8.GetBytes(line + "\r\n"), WebSocketMessageType.Text, true, CancellationToken.None); }
        catch (WebSocketException) { }
        finally { viewer.Gate.Release(); }
    }
}
