/*
 * Connects this client to a room relay: creating, joining or resuming a room each stops any
 * earlier session, normalizes the server address and calls ConnectAsync, which opens a WebSocket
 * and starts a receive loop. The receive loop updates the local identity, ownership and role from
 * "welcome", "owner-transfer" and "presence" messages before it hands every message to
 * MessageReceived. When the socket drops without StopAsync having been called, a reconnect loop
 * retries under the same session token until it succeeds or the session is cancelled. Room-wide
 * ids are reserved over HTTP on the same relay. Static helpers split incident snapshots into
 * size-limited messages, match steward assignments to participant names and find stewards who left
 * or lost the role.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace DalraTor;

public sealed class RoomService : IAsyncDisposable
{
    /// <summary>
    /// Asked for a bearer token per relay base URI, both when a room is created and on every socket
    /// open, reconnects included; a null or empty result sends no Authorization header.
    /// </summary>
    public static Func<Uri, string?>? AccountTokenProvider { get; set; }
    static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// The current connection's socket and its token source; _cts is linked to _sessionCts, so
    /// cancelling the session also cancels the connection, while a reconnect replaces only these
    /// two.
    /// </summary>
    ClientWebSocket? _socket;
    CancellationTokenSource? _cts;
    CancellationTokenSource? _sessionCts;
    Task? _receiveTask;
    Task? _reconnectTask;
    Uri? _baseUri;
    /// <summary>
    /// With redirects off, a 3xx reply is not followed and EnsureSuccessStatusCode turns it into an
    /// exception.
    /// </summary>
    readonly HttpClient _http = new(new HttpClientHandler { AllowAutoRedirect = false });
    /// <summary>
    /// Lets only one reconnect loop run at a time; a second loop waits here and then finds the
    /// socket already open.
    /// </summary>
    readonly SemaphoreSlim _reconnectGate = new(1, 1);
    /// <summary>
    /// Serializes sends, because a ClientWebSocket allows only one send in progress at a time.
    /// </summary>
    readonly SemaphoreSlim _sendGate = new(1, 1);
    string _name = "";
    string _role = "";
    string _participantToken = "";
    /// <summary>
    /// Starts true, so there is no session until ConnectAsync clears it; the receive loop's finally
    /// block and the reconnect loop read it so they do not reconnect after StopAsync.
    /// </summary>
    bool _stopping = true;

    public string RoomCode { get; private set; } = "";
    public string AccessCode { get; private set; } = "";
    public string OwnerToken { get; private set; } = "";
    private string _localParticipantId = "";
    /// <summary>Also published as Script.NetInfo.UserId, the identity the incident desk filters by.</summary>
    public string LocalParticipantId { get => _localParticipantId; private set => Script.NetInfo.UserId = _localParticipantId = value; }
    public string LocalRole { get; private set; } = "Beobachter";
    public bool IsConnected => _socket?.State == WebSocketState.Open;
    /// <summary>
    /// Stays true between ConnectAsync and StopAsync even while the socket is down and
    /// reconnecting; SendAsync relies on the difference between this and IsConnected.
    /// </summary>
    public bool HasActiveRoomSession => !_stopping && _sessionCts is { IsCancellationRequested: false } && _baseUri is not null;
    public bool IsOwner { get; private set; }
    public bool IsIRacingHost { get; private set; }
    public bool IsDecisionAuthority { get; private set; }
    /// <summary>Why the last id reservation or relayed message was refused; null after a success.</summary>
    public string? LastDeliveryError { get; private set; }
    public event Action<RoomMessage>? MessageReceived;
    public event Action<string>? StatusChanged;
    public event Action<RoomCreated>? RoomCreated;
    public event Action<RoomResumeInfo>? ResumeInfoChanged;

    /// <summary>
    /// Posts owner name, project and role, then connects with the returned codes. RoomCreated fires
    /// before the socket opens, so listeners get the codes even if the connect then throws.
    /// </summary>
    public async Task CreateRoomAsync(string serverUrl, string ownerName, string projectName, string role)
    {
        await StopAsync();
        var baseUri = NormalizeHttpUrl(serverUrl);
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUri, "/api/rooms"))
        {
            Content = JsonContent.Create(new { ownerName, projectName, role })
        };
        var accountToken = AccountTokenProvider?.Invoke(baseUri);
        if (!string.IsNullOrEmpty(accountToken))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accountToken);
        using var response = await _http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        var created = await response.Content.ReadFromJsonAsync<RoomCreated>() ?? throw new InvalidOperationException("Der Server hat keine Raumdaten geliefert.");
        // IsOwner is set optimistically here; the welcome message later overwrites it with the
        // server's view.
        RoomCode = created.RoomCode; AccessCode = created.AccessCode; OwnerToken = created.OwnerToken; IsOwner = true;
        RoomCreated?.Invoke(created);
        await ConnectAsync(baseUri, created.RoomCode, created.AccessCode, ownerName, role, created.OwnerToken);
    }
    /// <summary>
    /// Makes no HTTP call; the codes are checked only when the socket handshake runs. A room code
    /// of " ab12 " becomes "AB12".
    /// </summary>
    public async Task JoinRoomAsync(string serverUrl, string roomCode, string accessCode, string name, string role)
    {
        await StopAsync();
        var baseUri = NormalizeHttpUrl(serverUrl);
        RoomCode = roomCode.Trim().ToUpperInvariant(); AccessCode = accessCode.Trim(); OwnerToken = ""; IsOwner = false;
        await ConnectAsync(baseUri, RoomCode, AccessCode, name, role, null);
    }


    /// <summary>
    /// Rebuilds a session from data published by ResumeInfoChanged; an empty owner token resumes as
    /// a non-owner.
    /// </summary>
    public async Task ResumeRoomAsync(RoomResumeInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);
        await StopAsync();
        var baseUri = NormalizeHttpUrl(info.ServerUrl);
        RoomCode = info.RoomCode.Trim().ToUpperInvariant();
        AccessCode = info.AccessCode.Trim();
        OwnerToken = info.OwnerToken.Trim();
        IsOwner = OwnerToken.Length > 0;
        // Set after StopAsync, because StopAsync clears _participantToken; OpenSocketAsync then
        // sends it as a header.
        _participantToken = info.ParticipantToken.Trim();
        await ConnectAsync(baseUri, RoomCode, AccessCode, info.Name.Trim(), info.Role.Trim(), OwnerToken.Length > 0 ? OwnerToken : null);
    }
    async Task ConnectAsync(Uri baseUri, string roomCode, string accessCode, string name, string role, string? ownerToken)
    {
        _baseUri = baseUri;
        RoomCode = roomCode; AccessCode = accessCode; OwnerToken = ownerToken ?? "";
        _name = name; _role = role; _stopping = false;
        // For example, room code "AB12" gives the source name "Raum AB12".
        RoomIdentityPolicy.Current = new("Raum " + roomCode);
        _sessionCts = new CancellationTokenSource();
        await OpenSocketAsync(_sessionCts.Token);
    }

    /// <summary>
    /// Reads the headers and query from the current fields, so a reconnect reuses the same codes,
    /// name and role. The old socket and token source are replaced only after the new socket has
    /// connected; if the connect fails, the new objects are disposed and the previous fields stay
    /// as they were.
    /// </summary>
    async Task OpenSocketAsync(CancellationToken sessionToken)
    {
        if (_baseUri is null) throw new InvalidOperationException("Keine Relay-Adresse gespeichert.");
        // Linked to the session token, so StopAsync cancels both the connect attempt and this
        // connection's receive loop.
        var connectionCts = CancellationTokenSource.CreateLinkedTokenSource(sessionToken);
        var socket = new ClientWebSocket();
        var accountToken = AccountTokenProvider?.Invoke(_baseUri);
        if (!string.IsNullOrEmpty(accountToken))
            socket.Options.SetRequestHeader("Authorization", "Bearer " + accountToken);
        socket.Options.SetRequestHeader("X-Calnevo-Room-Access", AccessCode);
        if (!string.IsNullOrWhiteSpace(OwnerToken)) socket.Options.SetRequestHeader("X-Calnevo-Owner-Token", OwnerToken);
        if (!string.IsNullOrWhiteSpace(_participantToken)) socket.Options.SetRequestHeader("X-Calnevo-Participant-Token", _participantToken);
        // Keeps host and port but swaps the scheme: https becomes wss and http becomes ws. Room,
        // name and role are escaped into the query.
        var builder = new UriBuilder(_baseUri)
        {
            Scheme = _baseUri.Scheme == "https" ? "wss" : "ws",
            Path = "/ws",
            Query = "room=" + Uri.EscapeDataString(RoomCode) + "&name=" + Uri.EscapeDataString(_name) + "&role=" + Uri.EscapeDataString(_role)
        };
        try { await socket.ConnectAsync(builder.Uri, connectionCts.Token); }
        catch { socket.Dispose(); connectionCts.Dispose(); throw; }
        _socket?.Dispose();
        _cts?.Dispose();
        _socket = socket;
        _cts = connectionCts;
        StatusChanged?.Invoke("RAUM " + RoomCode + " · VERBUNDEN");
        // Not awaited; the task is stored so that StopAsync can wait for the loop to end.
        _receiveTask = ReceiveLoopAsync(connectionCts.Token);
    }

    /// <summary>
    /// Has three outcomes. With an open socket the message is sent as one text frame. With an
    /// active session but no socket it throws, so the caller knows the action was not shared. With
    /// no session at all the message goes straight to MessageReceived.
    /// </summary>
    public async Task SendAsync(RoomMessage message)
    {
        if (_socket?.State != WebSocketState.Open)
        {
            if (!_stopping && _sessionCts is { IsCancellationRequested: false })
                throw new InvalidOperationException("Die Raumverbindung ist unterbrochen. Die Aktion wurde nicht als geteilt markiert und kann nach der Wiederverbindung erneut ausgeführt werden.");

            // Without an active room session the message is delivered locally only.
            MessageReceived?.Invoke(message);
            return;
        }
        // Serializing before the gate is taken keeps the lock held only for the send itself.
        var data = JsonSerializer.Serialize(message, JsonOptions);
        var bytes = Encoding.UTF8.GetBytes(data);
        await _sendGate.WaitAsync();
        try
        {
            // Checked again under the gate, because the socket may have closed or been replaced
            // while this call waited.
            if (_socket?.State != WebSocketState.Open)
                throw new WebSocketException("Die Raumverbindung ist nicht mehr geöffnet.");
            await _socket.SendAsync(bytes, WebSocketMessageType.Text, true, _cts?.Token ?? default);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException)
        {
            // Socket, cancellation and disposal failures are reported both as a status and as an
            // InvalidOperationException that wraps the original error.
            StatusChanged?.Invoke("VERBINDUNG UNTERBROCHEN · NACHRICHT NICHT GESENDET");
            throw new InvalidOperationException("Die Raumverbindung wurde unterbrochen. Die Nachricht wurde nicht gesendet.", ex);
        }
        finally { _sendGate.Release(); }
    }

    /// <summary>
    /// Reserves the next room-wide id of a kind ("incident", or "cas" for an assignment claim) at
    /// the relay. Null without an active room session or when the relay refuses or cannot be
    /// reached; LastDeliveryError then says why.
    /// </summary>
    public async Task<string?> ReserveNextIdAsync(string kind)
    {
        // Returns null without touching LastDeliveryError when there is no session.
        if (!HasActiveRoomSession || _baseUri is null) return null;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUri, "/api/rooms/" + Uri.EscapeDataString(RoomCode) + "/ids?kind=" + Uri.EscapeDataString(kind)));
            request.Headers.Add("X-Calnevo-Room-Access", AccessCode);
            // Uses the session token, so StopAsync cancels a reservation that is still in flight.
            using var response = await _http.SendAsync(request, _sessionCts!.Token);
            response.EnsureSuccessStatusCode();
            // Expects a JSON object with an "id" string. A reply without that key returns null
            // while LastDeliveryError stays null.
            var reserved = await response.Content.ReadFromJsonAsync<Dictionary<string, string>>(JsonOptions);
            LastDeliveryError = null;
            return reserved?.GetValueOrDefault("id");
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException or ObjectDisposedException)
        {
            // Refusals, network errors, malformed JSON and cancellation all end here as null, with
            // the exception's message stored.
            LastDeliveryError = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Runs once per connection. It puts frames back together into whole messages, applies identity
    /// changes and forwards each message. On any end that was neither cancelled nor stopped, it
    /// starts the reconnect loop.
    /// </summary>
    async Task ReceiveLoopAsync(CancellationToken token)
    {
        // A message larger than 128 KiB arrives across several reads, and each read is appended to
        // messageBuffer until EndOfMessage.
        var buffer = new byte[128 * 1024];
        try
        {
            while (!token.IsCancellationRequested && _socket?.State == WebSocketState.Open)
            {
                using var messageBuffer = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await _socket.ReceiveAsync(buffer, token);
                    // A close frame ends the loop; the finally block then decides whether to
                    // reconnect.
                    if (result.MessageType == WebSocketMessageType.Close) return;
                    messageBuffer.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);

                if (result.MessageType == WebSocketMessageType.Close) return;
                // A message that does not parse throws JsonException, which ends this loop through
                // the general catch and so triggers a reconnect.
                var message = JsonSerializer.Deserialize<RoomMessage>(messageBuffer.ToArray(), JsonOptions);
                if (message is null) continue;
                // The host and decision flags reset to false on welcome and stay that way until a
                // presence message lists this participant.
                if (message.Type == "welcome")
                {
                    LocalParticipantId = message.SenderId;
                    LocalRole = message.SenderRole;
                    IsOwner = message.SenderIsOwner;
                    IsIRacingHost = false;
                    IsDecisionAuthority = false;
                    // An owner token is taken only when the server marks the sender as owner.
                    if (message.SenderIsOwner && !string.IsNullOrWhiteSpace(message.OwnerToken))
                        OwnerToken = message.OwnerToken!;
                    if (!string.IsNullOrWhiteSpace(message.ParticipantToken))
                        _participantToken = message.ParticipantToken!;
                    PublishResumeInfo();
                }
                else if (message.Type == "owner-transfer" && !string.IsNullOrWhiteSpace(message.OwnerToken))
                {
                    OwnerToken = message.OwnerToken!;
                    IsOwner = true;
                    if (!string.IsNullOrWhiteSpace(message.SenderRole))
                        LocalRole = _role = message.SenderRole!;
                    StatusChanged?.Invoke("RAUM " + RoomCode + " · HOST-VERANTWORTUNG ÜBERNOMMEN");
                    PublishResumeInfo();
                }
                else if (message.Type == "delivery-error")
                    LastDeliveryError = message.Text;
                else if (message.Type == "presence" && message.Members is not null && !string.IsNullOrWhiteSpace(LocalParticipantId))
                {
                    // Finds this client in the member list by the id from welcome; if it is
                    // absent, nothing changes.
                    var local = message.Members.FirstOrDefault(member => member.Id == LocalParticipantId);
                    if (local is not null)
                    {
                        LocalRole = _role = local.Role;
                        IsOwner = local.IsOwner;
                        IsIRacingHost = local.IsIRacingHost;
                        IsDecisionAuthority = local.IsDecisionAuthority;
                        PublishResumeInfo();
                    }
                }
                // Forwarded after the internal state is updated, so handlers see the new role and
                // flags; control messages are forwarded too.
                MessageReceived?.Invoke(message);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { StatusChanged?.Invoke("VERBINDUNG VERLOREN · " + ex.Message); }
        finally
        {
            // Cancellation of the token means StopAsync or the session ended the loop, so only a
            // drop the loop noticed on its own leads to a reconnect. Without a session, an
            // already-cancelled token makes the reconnect loop return at once.
            if (!token.IsCancellationRequested && !_stopping)
            {
                StatusChanged?.Invoke("VERBINDUNG UNTERBROCHEN · NEUVERBINDUNG …");
                var sessionToken = _sessionCts?.Token ?? new CancellationToken(true);
                _reconnectTask = ReconnectLoopAsync(sessionToken);
            }
        }
    }

    /// <summary>
    /// Retries until OpenSocketAsync succeeds, the session token is cancelled or StopAsync sets
    /// _stopping; each attempt is preceded by a delay from RoomReconnectPolicy.
    /// </summary>
    async Task ReconnectLoopAsync(CancellationToken sessionToken)
    {
        try
        {
            await _reconnectGate.WaitAsync(sessionToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        try
        {
            // A loop that waited at the gate behind another may find the work already done.
            if (_stopping || IsConnected) return;

            var attempt = 0;
            while (!_stopping && !sessionToken.IsCancellationRequested)
            {
                // Even the first attempt waits, with attempt 0; each failure raises the count
                // passed on the next pass.
                try { await Task.Delay(RoomReconnectPolicy.DelayAfterFailure(attempt), sessionToken); }
                catch (OperationCanceledException) { return; }
                if (_stopping) return;

                try
                {
                    // The old connection is cleared first, so IsConnected is false and SendAsync
                    // throws until the new socket is open.
                    _socket?.Dispose(); _socket = null;
                    _cts?.Dispose(); _cts = null;
                    // On success, OpenSocketAsync has already started a new receive loop;
                    // returning releases the gate.
                    await OpenSocketAsync(sessionToken);
                    return;
                }
                catch (Exception ex)
                {
                    StatusChanged?.Invoke("NEUVERBINDUNG IN ARBEIT · " + ex.Message);
                    attempt++;
                }
            }
        }
        finally
        {
            _reconnectGate.Release();
        }
    }

    /// <summary>
    /// Order matters here: the flag is set first, then tokens are cancelled, the socket is closed
    /// and disposed, and both loops are awaited before the session source is disposed. RoomCode,
    /// AccessCode and OwnerToken are not cleared and stay readable after a stop.
    /// </summary>
    public async Task StopAsync()
    {
        // Set before anything is cancelled, so the receive loop's finally block sees it and does
        // not start a reconnect.
        _stopping = true;
        _sessionCts?.Cancel();
        _cts?.Cancel();
        if (_socket?.State == WebSocketState.Open)
        { try { await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "App disconnect", CancellationToken.None); } catch { } }
        _socket?.Dispose(); _socket = null;
        _cts?.Dispose(); _cts = null;
        // Failures from the finished loops are swallowed, so stopping does not throw because of
        // them.
        if (_receiveTask is not null) { try { await _receiveTask; } catch { } }
        if (_reconnectTask is not null) { try { await _reconnectTask; } catch { } }
        _receiveTask = null;
        _reconnectTask = null;
        _sessionCts?.Dispose(); _sessionCts = null;
        _baseUri = null;
        _participantToken = "";
        // Clearing LocalParticipantId also clears Script.NetInfo.UserId.
        LocalParticipantId = ""; LocalRole = "Beobachter"; IsOwner = false; IsIRacingHost = false; IsDecisionAuthority = false;
    }
    static Uri NormalizeHttpUrl(string value)
    {
        var text = value.Trim().TrimEnd('/');
        if (!text.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !text.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) text = "https://" + text;
        var uri = new Uri(text, UriKind.Absolute);
        if (uri.Scheme is not ("http" or "https")) throw new InvalidOperationException("Die Relay-Adresse muss HTTP oder HTTPS verwenden.");
        if (uri.Scheme == "http" && !uri.IsLoopback)
            throw new InvalidOperationException("Ein Internet-Produktionsraum muss HTTPS verwenden, damit Zugangs- und Wiederverbindungscodes nicht unverschlüsselt übertragen werden. HTTP ist nur für localhost-Tests erlaubt.");
        return uri;
    }
    void PublishResumeInfo()
    {
        // Skips silently until base URI, room code, access code and name are all known, so no
        // partial resume data is published.
        if (_baseUri is null || RoomCode.Length == 0 || AccessCode.Length == 0 || _name.Length == 0) return;
        ResumeInfoChanged?.Invoke(new RoomResumeInfo
        {
            ServerUrl = _baseUri.ToString().TrimEnd('/'),
            RoomCode = RoomCode,
            AccessCode = AccessCode,
            OwnerToken = OwnerToken,
            ParticipantToken = _participantToken,
            Name = _name,
            Role = _role,
            SavedAtUtc = DateTime.UtcNow
        });
    }
    /// <summary>
    /// After this the HttpClient is disposed, so the instance cannot be reused.
    /// </summary>
    public async ValueTask DisposeAsync() { await StopAsync(); _http.Dispose(); }
}
/// <summary>The name this client gives as the source of room changes; RoomService sets it on connect.</summary>
public sealed record RoomIdentityPolicy(string RoomName)
{
    /// <summary>
    /// Holds "Produktionsraum" until the first connect; StopAsync does not reset it.
    /// </summary>
    public static RoomIdentityPolicy Current { get; set; } = new("Produktionsraum");
}

/// <summary>
/// Body of a room-creation reply; a missing field stays an empty string.
/// </summary>
public sealed class RoomCreated { public string RoomCode { get; set; } = ""; public string AccessCode { get; set; } = ""; public string OwnerToken { get; set; } = ""; }
/// <summary>
/// Splits a full incident list into "state-snapshot-chunk" messages that share one snapshot id.
/// </summary>
public static class RoomSnapshotChunker
{
    const int MaxItemsPerChunk = 50;
    const int TargetPayloadBytes = 400 * 1024;

    /// <summary>
    /// Fills each chunk greedily. An incident is added on trial and the whole trial message,
    /// race-control log included, is serialized; the chunk is closed when the trial exceeds 50
    /// items or 400 KiB. For example, 120 small incidents give chunks of 50, 50 and 20, with index
    /// 0 to 2 and count 3. A single incident over the size limit still forms a chunk of its own.
    /// </summary>
    public static IReadOnlyList<RoomMessage> Create(IReadOnlyList<IncidentItem> incidents, string sender, string projectName, IReadOnlyList<RaceControlLogEntry>? raceControlLog = null)
    {
        var snapshotId = Guid.NewGuid().ToString("N");
        var groups = new List<List<IncidentItem>>();
        var current = new List<IncidentItem>();
        foreach (var incident in incidents)
        {
            var candidate = current.Append(incident).ToList();
            // The trial message uses placeholder index 0 and count 1, because the final count is
            // not yet known.
            var candidateMessage = CreateMessage(snapshotId, 0, 1, candidate, sender, projectName, incidents.Count, raceControlLog);
            if (current.Count > 0 && (candidate.Count > MaxItemsPerChunk ||
                JsonSerializer.SerializeToUtf8Bytes(candidateMessage).Length > TargetPayloadBytes))
            {
                groups.Add(current);
                current = [incident];
            }
            else current = candidate;
        }
        // An empty incident list still yields one empty chunk, so receivers get a snapshot that
        // says zero incidents.
        if (current.Count > 0 || groups.Count == 0) groups.Add(current);
        return groups.Select((group, index) => CreateMessage(snapshotId, index, groups.Count, group, sender, projectName, incidents.Count, raceControlLog)).ToArray();
    }

    /// <summary>
    /// Every chunk carries the same race-control log, cut to its first 500 entries, plus the full
    /// incident total rather than the chunk size.
    /// </summary>
    static RoomMessage CreateMessage(string id, int index, int count, List<IncidentItem> incidents, string sender, string project, int total, IReadOnlyList<RaceControlLogEntry>? raceControlLog) =>
        new()
        {
            Type = "state-snapshot-chunk",
            Sender = sender,
            Text = $"Arbeitsstand synchronisiert · {total} Vorfälle · Paket {index + 1}/{count}",
            ProjectName = project,
            SnapshotId = id,
            SnapshotIndex = index,
            SnapshotCount = count,
            IncidentSnapshot = incidents,
            RaceControlLogSnapshot = raceControlLog?.Take(500).ToList()
        };
}
public static class StewardAssignmentPolicy
{
    const string Separator = " · ";
    /// <summary>
    /// True when the assignment equals the name, ignoring case and outer spaces, or starts with the
    /// name followed by " · ". For name "Steward A", the assignment "steward a · T3" matches but
    /// "Steward AB" does not. A blank value on either side never matches.
    /// </summary>
    public static bool Matches(string? assignment, string? participantName)
    {
        var target = assignment?.Trim() ?? "";
        var actor = participantName?.Trim() ?? "";
        return target.Length > 0
            && actor.Length > 0
            && (target.Equals(actor, StringComparison.OrdinalIgnoreCase)
                || target.StartsWith(actor + Separator, StringComparison.OrdinalIgnoreCase));
    }
}

public static class StewardAvailabilityPolicy
{
    /// <summary>
    /// Returns previously steward-capable participants that disappeared or changed role.
    /// </summary>
    public static IReadOnlyList<RoomParticipant> FindUnavailable(
        IEnumerable<RoomParticipant> previousMembers,
        IEnumerable<RoomParticipant> currentMembers)
    {
        // Members with blank ids are left out; when an id repeats, the last entry wins.
        var currentById = currentMembers
            .Where(member => !string.IsNullOrWhiteSpace(member.Id))
            .GroupBy(member => member.Id, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.Ordinal);

        // Returns previous members whom RaceControlRolePolicy.IsSteward accepted and who now have
        // a blank id, are missing from the current list or no longer pass that check.
        return previousMembers
            .Where(previous => RaceControlRolePolicy.IsSteward(previous.Role))
            .Where(previous =>
                string.IsNullOrWhiteSpace(previous.Id) ||
                !currentById.TryGetValue(previous.Id, out var current) ||
                !RaceControlRolePolicy.IsSteward(current.Role))
            .ToArray();
    }
}

/// <summary>This machine's identity in the production room, as RoomService last learned it.</summary>
public static class Script
{
    public static class NetInfo
    {
        /// <summary>
        /// Written through the LocalParticipantId setter, so it is empty whenever no session has
        /// had a welcome.
        /// </summary>
        public static string UserId { get; set; } = "";
    }
}
