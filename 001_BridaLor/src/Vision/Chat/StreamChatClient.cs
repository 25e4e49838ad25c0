/*
 * Feeds the chat overlay from Twitch and YouTube at the same time. Start picks each platform whose
 * settings are filled in and launches one background loop per platform under a shared cancellation
 * source; Stop cancels them all. Twitch is read as IRC lines over an anonymous WebSocket and
 * parsed by ParseTwitchLine. YouTube first resolves the live chat id of a video, or of the
 * channel's current live video, and then polls message pages. Messages and status leave only
 * through the two events, and any read failure drops back into RunAsync, which waits five seconds
 * and reconnects.
 */
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using BridaLor.Services;

namespace BridaLor.Vision.Chat;

/// <summary>
/// Reads Twitch chat (IRC over WebSocket, anonymous) and YouTube live chat (Data API v3, polled)
/// for the chat overlay and reports each message through MessageReceived.
/// </summary>
public sealed class StreamChatClient : IDisposable
{
    /// <summary>
    /// Shared by key validation and every YouTube request. A request that exceeds 15 s ends in
    /// TaskCanceledException, which both the validation and RunAsync handle.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Owned by the latest Start call; cancelling it ends every loop that call launched at its next
    /// await.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>Where Twitch chat is read; a setting, so it can point at a local stand-in.</summary>
    public static Uri TwitchChatAddress { get; set; } = new("wss://irc-ws.chat.twitch.tv:443");

    /// <summary>Base of the YouTube Data API, ending in a slash.</summary>
    public static Uri YouTubeApiAddress { get; set; } = new("https://www.googleapis.com/youtube/v3/");

    /// <summary>
    /// Raised once per parsed Twitch line or YouTube item. The awaits use ConfigureAwait(false), so
    /// handlers may run on a thread other than the one that called Start.
    /// </summary>
    public event Action<StreamChatMessage>? MessageReceived;
    public event Action<string>? StatusChanged;

    public void Start(VisionWidgetSettings widget)
    {
        // Stopping first stops the previous Start's loops from running beside the new ones.
        Stop();
        var cts = _cts = new CancellationTokenSource();
        // Twitch needs only a channel. YouTube needs the key plus either a video id or a channel.
        // With Both, each side starts only if its own settings are present.
        bool twitch = widget.ChatPlatform is StreamChatPlatform.Twitch or StreamChatPlatform.Both && !string.IsNullOrWhiteSpace(widget.TwitchChannel);
        bool youTube = widget.ChatPlatform is StreamChatPlatform.YouTube or StreamChatPlatform.Both && !string.IsNullOrWhiteSpace(widget.YouTubeApiKey)
            && (!string.IsNullOrWhiteSpace(widget.YouTubeVideoId) || !string.IsNullOrWhiteSpace(widget.YouTubeChannel));
        if (!twitch && !youTube)
        {
            StatusChanged?.Invoke("Chat nicht konfiguriert");
            return;
        }

        // The channel is normalised for JOIN: " #MyChan" becomes "mychan". The tasks are not
        // awaited, because RunAsync catches its own errors.
        if (twitch) _ = RunAsync("Twitch", token => ReadTwitchAsync(widget.TwitchChannel.Trim().TrimStart('#').ToLowerInvariant(), token), cts.Token);
        if (youTube) _ = RunAsync("YouTube", token => ReadYouTubeAsync(widget.YouTubeApiKey.Trim(), widget.YouTubeVideoId.Trim(), widget.YouTubeChannel.Trim(), token), cts.Token);
    }

    public void Stop()
    {
        // Cancel comes before Dispose so the running loops see the cancellation. When nothing is
        // running, Stop does nothing.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    public void Dispose() => Stop();

    /// <summary>
    /// Sends one cheap videos request for a fixed video id. Any success status counts as valid, and
    /// any other status is reported with its number. Only network errors and timeouts are caught
    /// here.
    /// </summary>
    public static async Task<YouTubeApiValidationResult> ValidateYouTubeApiKeyAsync(string apiKey)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
            return new(false, "Kein API-Key eingetragen");
        try
        {
            using var response = await Http.GetAsync(new Uri(YouTubeApiAddress, $"videos?part=id&id=jNQXAC9IVRw&key={Uri.EscapeDataString(apiKey.Trim())}")).ConfigureAwait(false);
            return response.IsSuccessStatusCode
                ? new(true, "API-Key gültig")
                : new(false, $"API-Key abgelehnt ({(int)response.StatusCode})");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new(false, "YouTube nicht erreichbar: " + ex.Message);
        }
    }

    /// <summary>Reconnects after an error every five seconds until stopped.</summary>
    private async Task RunAsync(string platform, Func<CancellationToken, Task> read, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                await read(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Only cancellation caused by Stop ends the loop quietly. An
                // OperationCanceledException from anything else, such as an HTTP timeout, falls
                // through to the general handler and is retried.
                return;
            }
            catch (Exception ex)
            {
                DebugLogger.Log($"[StreamChat] {platform}: {ex.Message}");
                StatusChanged?.Invoke($"{platform}: Verbindung getrennt");
            }

            // Cancelling during the pause also ends the loop.
            try { await Task.Delay(5000, token).ConfigureAwait(false); } catch (OperationCanceledException) { return; }
        }
    }

    private async Task ReadTwitchAsync(string channel, CancellationToken token)
    {
        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(TwitchChatAddress, token).ConfigureAwait(false);
        // Message tags are requested first so PRIVMSG lines carry color, display name and badges.
        // The login then uses a random numeric nick suffix, and the channel is joined last.
        foreach (var line in new[] { "CAP REQ :twitch.tv/tags", "PASS SCHMOOPIIE", $"NICK justinfan{Random.Shared.Next(10000, 99999)}", $"JOIN #{channel}" })
            await SendAsync(socket, line, token).ConfigureAwait(false);
        StatusChanged?.Invoke($"Twitch: verbunden mit #{channel}");
        var buffer = new byte[16384];
        var pending = new StringBuilder();
        while (socket.State == WebSocketState.Open)
        {
            var result = await socket.ReceiveAsync(buffer, token).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close)
                break;
            // Chunks are collected in pending because one receive may end in the middle of a line.
            pending.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
            string text = pending.ToString();
            // Only complete lines are handled. With pending "A\r\nB", end points at the newline,
            // "A" is parsed, and "B" is kept for the next receive.
            int end = text.LastIndexOf('\n');
            if (end < 0) continue;
            pending.Remove(0, end + 1);
            // TrimEntries also strips the "\r" of the CRLF line endings.
            foreach (var line in text[..end].Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // "PING :x" is answered with "PONG :x" by reusing everything after the first four
                // characters.
                if (line.StartsWith("PING", StringComparison.Ordinal))
                    await SendAsync(socket, "PONG" + line[4..], token).ConfigureAwait(false);
                else if (ParseTwitchLine(line) is { } message)
                    MessageReceived?.Invoke(message);
            }
        }

        // A closed socket is treated as an error here, so RunAsync reports it and reconnects.
        throw new WebSocketException("Twitch chat closed");
    }

    /// <summary>
    /// Reads a PRIVMSG line such as "@color=#FF0000;display-name=Ann;badges=subscriber/1 :ann!ann@ann.tmi.twitch.tv PRIVMSG #chan :hi".
    /// </summary>
    internal static StreamChatMessage? ParseTwitchLine(string line)
    {
        var tags = new Dictionary<string, string>();
        if (line.StartsWith('@'))
        {
            int space = line.IndexOf(' ');
            if (space < 0) return null;
            // A tag without "=", or with an empty name, is ignored; a later duplicate overwrites
            // an earlier one.
            foreach (var tag in line[1..space].Split(';'))
            {
                int equals = tag.IndexOf('=');
                if (equals > 0) tags[tag[..equals]] = tag[(equals + 1)..];
            }
            line = line[(space + 1)..];
        }

        int command = line.IndexOf(" PRIVMSG ", StringComparison.Ordinal);
        // The search starts at command + 9, the length of " PRIVMSG ", so it finds the " :" that
        // opens the text and not one inside the prefix.
        int body = command < 0 ? -1 : line.IndexOf(" :", command + 9, StringComparison.Ordinal);
        // Lines without a ":" prefix, without PRIVMSG or without a text body return null and are
        // dropped.
        if (!line.StartsWith(':') || body < 0) return null;
        string login = line[1..].Split('!')[0];
        string author = tags.TryGetValue("display-name", out var name) && name.Length > 0 ? name : login;
        string badges = tags.GetValueOrDefault("badges") ?? string.Empty;
        // The highest role wins, matched as substrings of the whole badges value. For the example
        // above this gives author Ann, badge SUB, color #FF0000 and text "hi".
        string badge = badges.Contains("broadcaster") ? "HOST" : badges.Contains("moderator") ? "MOD" : badges.Contains("subscriber") ? "SUB" : badges.Contains("vip") ? "VIP" : string.Empty;
        string color = tags.TryGetValue("color", out var value) && value.Length > 0 ? value : "#FFA970FF";
        // The timestamp is the local time of receipt.
        return new(DateTimeOffset.Now, "Twitch", author, line[(body + 2)..], color, badge);
    }

    private static Task SendAsync(ClientWebSocket socket, string line, CancellationToken token)
        => socket.SendAsync(Encoding.UTF8.GetBytes(line + "\r\n"), WebSocketMessageType.Text, true, token);

    private async Task ReadYouTubeAsync(string apiKey, string videoId, string channel, CancellationToken token)
    {
        string key = Uri.EscapeDataString(apiKey);
        // Without a video id, the channel value is used as a channelId in a search for live
        // videos, and only the first result is used.
        if (videoId.Length == 0)
        {
            using var search = await GetJsonAsync($"search?part=id&type=video&eventType=live&channelId={Uri.EscapeDataString(channel)}&key={key}", token).ConfigureAwait(false);
            var items = search.RootElement.GetProperty("items");
            if (items.GetArrayLength() == 0)
                throw new InvalidOperationException("Kein Livestream auf dem Kanal");
            videoId = items[0].GetProperty("id").GetProperty("videoId").GetString() ?? string.Empty;
        }

        string chatId;
        using (var video = await GetJsonAsync($"videos?part=liveStreamingDetails&id={Uri.EscapeDataString(videoId)}&key={key}", token).ConfigureAwait(false))
        {
            var items = video.RootElement.GetProperty("items");
            // If any level of items, liveStreamingDetails or activeLiveChatId is missing, chatId
            // stays empty.
            chatId = items.GetArrayLength() > 0 && items[0].TryGetProperty("liveStreamingDetails", out var live) && live.TryGetProperty("activeLiveChatId", out var id)
                ? id.GetString() ?? string.Empty
                : string.Empty;
        }

        if (chatId.Length == 0)
            throw new InvalidOperationException("Kein aktiver Live-Chat");
        StatusChanged?.Invoke("YouTube: verbunden");
        // This polling state lives for one connection only, so after a reconnect the first page is
        // skipped again.
        string? pageToken = null;
        bool first = true;
        while (!token.IsCancellationRequested)
        {
            using var page = await GetJsonAsync($"liveChat/messages?part=snippet,authorDetails&liveChatId={Uri.EscapeDataString(chatId)}&key={key}" + (pageToken is null ? string.Empty : $"&pageToken={Uri.EscapeDataString(pageToken)}"), token).ConfigureAwait(false);
            var root = page.RootElement;
            // The first page holds messages from before the start; they are skipped.
            if (!first)
            {
                foreach (var item in root.GetProperty("items").EnumerateArray())
                {
                    var snippet = item.GetProperty("snippet");
                    var author = item.GetProperty("authorDetails");
                    // The owner ranks above a moderator, who ranks above a sponsor; sponsors show
                    // as MEMBER.
                    string badge = Flag(author, "isChatOwner") ? "HOST" : Flag(author, "isChatModerator") ? "MOD" : Flag(author, "isChatSponsor") ? "MEMBER" : string.Empty;
                    var time = snippet.TryGetProperty("publishedAt", out var published) && published.TryGetDateTimeOffset(out var at) ? at : DateTimeOffset.Now;
                    MessageReceived?.Invoke(new(time, "YouTube", author.GetProperty("displayName").GetString() ?? string.Empty, snippet.GetProperty("displayMessage").GetString() ?? string.Empty, "#FFFF4E45", badge));
                }
            }

            first = false;
            // Without nextPageToken, the previous token is kept, so the same page is requested
            // again.
            pageToken = root.TryGetProperty("nextPageToken", out var next) ? next.GetString() : pageToken;
            // The API's polling hint sets the pace within bounds: 200 becomes 500 ms, 60000
            // becomes 30000 ms, and a missing hint gives 5000 ms.
            int wait = root.TryGetProperty("pollingIntervalMillis", out var interval) ? interval.GetInt32() : 5000;
            await Task.Delay(Math.Clamp(wait, 500, 30000), token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// True only for a JSON true; a missing, false or non-boolean value counts as not set.
    /// </summary>
    private static bool Flag(JsonElement element, string name) => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    private static async Task<JsonDocument> GetJsonAsync(string relative, CancellationToken token)
    {
        // Relative paths resolve against YouTubeApiAddress. It needs its trailing slash, or the
        // resolution would replace its last segment.
        using var response = await Http.GetAsync(new Uri(YouTubeApiAddress, relative), token).ConfigureAwait(false);
        // Any non-success status throws HttpRequestException, which RunAsync logs and retries.
        response.EnsureSuccessStatusCode();
        // The whole body is parsed before the response is disposed; the caller disposes the
        // returned document.
        return await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false), cancellationToken: token).ConfigureAwait(false);
    }
}
