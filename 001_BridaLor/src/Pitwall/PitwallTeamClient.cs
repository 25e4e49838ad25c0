/*
 * Creates team rooms with an HTTPS POST and joins them over one WebSocket per session, which
 * streams car telemetry about sixty times a second and carries room commands. Each create or join
 * first awaits StopAsync, so the new socket, token source and loop tasks replace the old ones, and
 * the room code, access key and state are reset. SendLoop and the command methods share _sendGate,
 * so only one frame is written to the socket at a time. The last team state and its receive time,
 * held through Volatile and Interlocked, decide IsConnected, which every command method requires.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace BridaLor.Pitwall;

public sealed partial class PitwallTeamClient : IAsyncDisposable
{
    /// <summary>
    /// Bounds room creation requests to fifteen seconds; SendCreate turns that cancellation into
    /// status 408.
    /// </summary>
    readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Single-slot gate around every socket write, since ClientWebSocket allows only one SendAsync
    /// in flight at a time.
    /// </summary>
    readonly SemaphoreSlim _sendGate = new(1, 1);
    readonly JsonSerializerOptions _json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    ClientWebSocket _socket;
    CancellationTokenSource _cts;
    Task _receiving, _sending;
    /// <summary>
    /// Latest car data from Publish; SendLoop reads it only while DataSource is null.
    /// </summary>
    TeamCarData _outbound;
    string _lastPitDelivery;
    /// <summary>
    /// Called with the server base address; a non-empty result goes out as a Bearer token on room
    /// creation and on the WebSocket upgrade.
    /// </summary>
    public static Func<Uri, string> AccountTokenProvider { get; set; }
    public Func<TeamCarData> DataSource { get; set; }
    public Func<TeamPitDelivery, TeamState, string> PitCommandHandler { get; set; }

    // Zuletzt empfangener Teamstand; _receivedTicks ist seit dem Empfang dieses Stands gültig.
    TeamState _state;
    long _receivedTicks;
    bool _disposed;

    public string RoomCode { get; private set; } = "";
    public string AccessKey { get; private set; } = "";
    /// <summary>
    /// Needs a state, an open socket and a receive under two seconds old; StopAsync zeroes the
    /// ticks, so a stopped client reads as disconnected.
    /// </summary>
    public bool IsConnected => State is not null && _socket?.State == WebSocketState.Open &&
        DateTime.UtcNow.Ticks - Interlocked.Read(ref _receivedTicks) < TimeSpan.FromSeconds(2).Ticks;
    public TeamState State => Volatile.Read(ref _state);
    /// <summary>
    /// Ticks are 100 ns, so 25,000,000 ticks give 2.5 seconds; a clock that moves backwards is
    /// clamped to zero.
    /// </summary>
    public double ReceiveAge => Math.Max(0, (DateTime.UtcNow.Ticks - Interlocked.Read(ref _receivedTicks)) / 10_000_000.0);

    public void Publish(TeamCarData data) => Volatile.Write(ref _outbound, data);

    public static Uri ServerUri(string text)
    {
        if (!Uri.TryCreate(text.Trim(), UriKind.Absolute, out var u) || !string.IsNullOrEmpty(u.UserInfo)
            || (u.Scheme != "https" && (u.Scheme != "http" || !u.IsLoopback)))
            throw new InvalidOperationException("Für Internetverbindungen ist eine HTTPS-Serveradresse erforderlich.");
        return new Uri(u.GetLeftPart(UriPartial.Authority) + "/");
    }

    public async Task CreateAsync(string server, string name, string roomName, string password = null)
    {
        // A null password lets the server choose the access key.
        if (password is not null && !TeamRoomPassword.IsValid(password))
            throw new InvalidOperationException("Raumpasswort: 8 bis 64 Zeichen, ohne Leerzeichen am Anfang oder Ende.");
        var uri = ServerUri(server);
        await StopAsync();
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(uri, "team/rooms"))
        { Content = JsonContent.Create(new TeamCreate(name, roomName, password)) };
        string account = AccountTokenProvider?.Invoke(uri);
        if (!string.IsNullOrEmpty(account)) request.Headers.Authorization = new("Bearer", account);
        using var response = await SendCreate(request);
        if (!response.IsSuccessStatusCode)
            throw TeamConnectionException.For((int)response.StatusCode, response.Headers.TryGetValues("X-Pitwall-Error", out var err) ? err.FirstOrDefault() : null);
        var created = await response.Content.ReadFromJsonAsync<TeamCreated>() ?? throw new InvalidOperationException("Keine Raumdaten.");
        // The server must confirm the custom password; otherwise the key it expects would differ
        // from the one given here.
        if (password is not null && !created.CustomPassword)
            throw new InvalidOperationException("Dieser Raumserver unterstützt eigene Passwörter noch nicht. Bitte zuerst den Server aktualisieren.");
        // DisposeAsync may have run during the awaits above; returning here opens no socket after
        // disposal.
        if (_disposed) return;
        await Connect(uri, name, created.RoomCode, password ?? created.AccessKey, created.OwnerKey);
    }

    public async Task JoinAsync(string server, string name, string code, string access)
    {
        var uri = ServerUri(server);
        await StopAsync();
        if (_disposed) return;
        // Room codes are trimmed and upper-cased; joining sends no owner key.
        await Connect(uri, name, code.Trim().ToUpperInvariant(), access, "");
    }

    public async Task JoinPlannedAsync(string name, string code, string access, string owner)
    {
        await StopAsync();
        if (_disposed) return;
        await Connect(ServerUri(ServerAddress), name, code, access, owner);
    }

    async Task Connect(Uri uri, string name, string code, string access, string owner)
    {
        if (access.Length > 128 || access.Any(char.IsControl))
            throw new InvalidOperationException("Bitte Raumcode und Raumpasswort prüfen.");
        var socket = new ClientWebSocket();
        socket.Options.CollectHttpResponseDetails = true;
        string superToken = AccountTokenProvider?.Invoke(uri);
        if (!string.IsNullOrEmpty(superToken)) socket.Options.SetRequestHeader("Authorization", "Bearer " + superToken);
        // The plain header is sent only for printable ASCII from space to tilde, while the Base64
        // UTF-8 header always goes out, so a password such as "Käse1234" travels only encoded.
        if (access.All(c => c is >= ' ' and <= '~')) socket.Options.SetRequestHeader("X-Pitwall-Access", access);
        socket.Options.SetRequestHeader("X-Pitwall-Password", Convert.ToBase64String(Encoding.UTF8.GetBytes(access)));
        if (owner.Length > 0) socket.Options.SetRequestHeader("X-Pitwall-Owner", owner);
        // Ten seconds bounds the handshake; the later CancelAfter with an infinite span removes
        // that deadline, so the same source then cancels only on stop.
        var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        try
        {
            // https maps to wss and any other scheme to ws; room code and trimmed name are escaped
            // into the query.
            var ws = new UriBuilder(uri) { Scheme = uri.Scheme == "https" ? "wss" : "ws", Path = "/team/ws", Query = "room=" + Uri.EscapeDataString(code) + "&name=" + Uri.EscapeDataString(name.Trim()) };
            await socket.ConnectAsync(ws.Uri, cts.Token);
            if (_disposed) { socket.Dispose(); cts.Dispose(); return; }
            cts.CancelAfter(Timeout.InfiniteTimeSpan);
            _socket = socket; _cts = cts; RoomCode = code; AccessKey = access;
            // Both loops share this socket and token source; cancelling it ends both.
            _receiving = Receive(socket, cts);
            _sending = SendLoop(socket, cts);
        }
        catch (WebSocketException)
        {
            // CollectHttpResponseDetails makes status code and headers of a rejected handshake
            // readable here.
            string error = socket.HttpResponseHeaders?.TryGetValue("X-Pitwall-Error", out var values) == true ? values.FirstOrDefault() : null;
            var failure = TeamConnectionException.For((int)socket.HttpStatusCode, error);
            socket.Dispose(); cts.Dispose();
            throw failure;
        }
        catch (OperationCanceledException) { socket.Dispose(); cts.Dispose(); throw TeamConnectionException.For(408, null); }
        catch { socket.Dispose(); cts.Dispose(); throw; }
    }

    async Task<HttpResponseMessage> SendCreate(HttpRequestMessage request)
    {
        try { return await _http.SendAsync(request); }
        catch (HttpRequestException) { throw TeamConnectionException.For(0, null); }
        catch (OperationCanceledException) { throw TeamConnectionException.For(408, null); }
    }

    async Task SendLoop(ClientWebSocket socket, CancellationTokenSource cts)
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1.0 / 60));
            while (await timer.WaitForNextTickAsync(cts.Token))
            {
                var source = DataSource;
                // DataSource, when set, takes precedence over data from Publish.
                var data = source is null ? Volatile.Read(ref _outbound) : source();
                var state = State;
                // Below protocol 2 only the member whose own role is "Fahrer" sends car data;
                // everyone else sends null. With no state yet the lifted comparison is false, so
                // data is kept.
                if (state?.ProtocolVersion < 2 && Array.Find(state.Members, m => m.Id == state.SelfId)?.Role != "Fahrer") data = null;
                // The frame is sent even with null data.
                await Send(new TeamCommand("telemetry", data), socket, cts.Token);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException) { }
        finally { cts.Cancel(); socket.Abort(); }
    }

    public Task SetRoleAsync(string memberId, string role) => SendCommandAsync(new("role", null, memberId, role, null, null, null, null));
    public Task SaveNotesAsync(string notes, long revision) => SendCommandAsync(new("notes", null, notes: notes, revision: revision));
    public Task SendPitAsync(TeamPitRequest request)
    {
        // Adjustments need protocol 9 and any pit request needs 5; with no state these version
        // checks pass, leaving the policy check and SendCommandAsync's connection check.
        if (request.Adjustment != null && State?.ProtocolVersion < 9) throw new InvalidOperationException("Fahrzeug-Fernverstellung benötigt einen neueren Raumserver.");
        if (State?.ProtocolVersion < 5 || !TeamPitPolicy.Valid(request)) throw new InvalidOperationException("Boxen-Fernsteuerung nicht verfügbar.");
        return SendCommandAsync(new("pit", null, pitRequest: request));
    }
    public Task OfferOwnershipAsync(string memberId) => SendCommandAsync(new("owner-offer", null, memberId, null, null, null, null, null));
    public Task AcceptOwnershipAsync(string transferId) => SendCommandAsync(new("owner-accept", null, null, null, transferId, null, null, null));
    public Task CancelOwnershipAsync(string transferId) => SendCommandAsync(new("owner-cancel", null, null, null, transferId, null, null, null));
    public Task SetSelfRoleSwitchAsync(bool enabled) => SendCommandAsync(new("self-role-policy", null, null, null, null, enabled, null, null));
    Task SendCommandAsync(TeamCommand command)
    {
        if (!IsConnected || _socket is null || _cts is null) throw new InvalidOperationException("Nicht verbunden.");
        return Send(command, _socket, _cts.Token);
    }

    async Task Send(TeamCommand command, ClientWebSocket socket, CancellationToken token)
    {
        // Waiting uses the session token, so stopping releases queued senders.
        await _sendGate.WaitAsync(token);
        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(command, _json);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Each write gets two seconds on top of the session token.
            timeout.CancelAfter(TimeSpan.FromSeconds(2));
            await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, timeout.Token);
        }
        finally { _sendGate.Release(); }
    }

    public async Task StopAsync()
    {
        Publish(null);
        // Cancelling and aborting first lets the awaited loops finish promptly; their exceptions
        // are ignored.
        _cts?.Cancel(); _socket?.Abort();
        try { if (_receiving is not null) await _receiving; if (_sending is not null) await _sending; }
        catch (Exception) { }
        _socket?.Dispose(); _cts?.Dispose();
        _socket = null; _cts = null; _receiving = _sending = null;
        Volatile.Write(ref _state, null); Interlocked.Exchange(ref _receivedTicks, 0); RoomCode = AccessKey = "";
    }

    /// <summary>
    /// Ends the session without awaiting the loops or clearing fields; a later StopAsync does that.
    /// </summary>
    public void Abort()
    {
        Publish(null);
        _cts?.Cancel(); _socket?.Abort();
    }

    /// <summary>
    /// The flag is set before stopping so a create or join still in flight returns instead of
    /// connecting.
    /// </summary>
    public async ValueTask DisposeAsync() { _disposed = true; await StopAsync(); _http.Dispose(); }
}
