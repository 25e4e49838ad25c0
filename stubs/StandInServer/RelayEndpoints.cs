// Stand-in for the broadcast room relay that the module's RoomService talks to (the real relay
// cannot be had). POST /api/rooms opens a room, POST /api/rooms/{code}/ids reserves room-wide ids,
// and the /ws WebSocket carries the room: welcome, presence, owner-transfer, role, host and
// capability changes, and every message relayed to all members with the sender stamped on it.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandInServer;

/// <summary>
/// Keeps rooms in memory. Each socket loop joins a member under the room lock, sends it a welcome,
/// handles its messages until the socket closes, and then marks it disconnected. A disconnected
/// member stays in the list, so a later join with its participant token gets the same id back. Role
/// and host changes count only when they come from the owner. Every message gets the sender's flags
/// stamped on and goes to all connected members, the sender included. When the owner leaves,
/// ownership passes to the first connected member with a new owner token. Normalize keeps one
/// decision authority and one host among the connected members.
/// </summary>
public static class RelayEndpoints
{
    const string Letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    static readonly ConcurrentDictionary<string, Room> Rooms = new(StringComparer.OrdinalIgnoreCase);
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    sealed class Room
    {
        public required string Code, AccessCode;
        public string OwnerToken = Token();
        public readonly List<Member> Members = [];
        public readonly Dictionary<string, int> NextIds = [];
        public readonly Dictionary<string, long> ReviewRevisions = [];
    }

    sealed class Member
    {
        public required string Id, Name, Role, ParticipantToken;
        public required WebSocket Socket;
        public bool IsOwner, IRacingConnected, IsIRacingHost, IsDecisionAuthority, RemoteCommandsEnabled, Connected = true;
        public readonly SemaphoreSlim SendGate = new(1, 1);
    }

    record CreateRoom(string? OwnerName, string? ProjectName, string? Role);

    public static void Map(WebApplication app)
    {
        app.MapPost("/api/rooms", (CreateRoom body) =>
        {
            var room = new Room { Code = Code(6), AccessCode = Code(10) };
            Rooms[room.Code] = room;
            return Results.Json(new { roomCode = room.Code, accessCode = room.AccessCode, ownerToken = room.OwnerToken });
        });

        app.MapPost("/api/rooms/{code}/ids", (string code, string? kind, HttpRequest request) =>
        {
            if (!Rooms.TryGetValue(code, out var room) || request.Headers["X-Calnevo-Room-Access"] != room.AccessCode)
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            var key = string.IsNullOrWhiteSpace(kind) ? "id" : kind.Trim().ToLowerInvariant();
            int next;
            lock (room) room.NextIds[key] = next = room.NextIds.GetValueOrDefault(key) + 1;
            return Results.Json(new { id = (key == "incident" ? "INC" : key.ToUpperInvariant()) + "-" + next.ToString("000") });
        });

        app.Map("/ws", async context =>
        {
            var query = context.Request.Query;
            if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = StatusCodes.Status400BadRequest; return; }
            if (!Rooms.TryGetValue(query["room"].ToString(), out var room) || context.Request.Headers["X-Calnevo-Room-Access"] != room.AccessCode)
            { context.Response.StatusCode = StatusCodes.Status403Forbidden; return; }
            var socket = await context.WebSockets.AcceptWebSocketAsync();
            var member = Join(room, socket, query["name"].ToString(), query["role"].ToString(),
                context.Request.Headers["X-Calnevo-Owner-Token"].ToString(), context.Request.Headers["X-Calnevo-Participant-Token"].ToString());
            await SendAsync(member, new JsonObject
            {
                ["type"] = "welcome", ["senderId"] = member.Id, ["senderRole"] = member.Role, ["senderIsOwner"] = member.IsOwner,
                ["ownerToken"] = member.IsOwner ? room.OwnerToken : "", ["participantToken"] = member.ParticipantToken
            });
            await PublishPresenceAsync(room);
            try
            {
                while (await ReceiveAsync(socket) is { } text)
                    if (JsonNode.Parse(text) is JsonObject message) await HandleAsync(room, member, message);
            }
            catch (Exception ex) when (ex is WebSocketException or JsonException or OperationCanceledException) { }
            if (socket.State == WebSocketState.CloseReceived) await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            await LeaveAsync(room, member);
        });
    }

    static Member Join(Room room, WebSocket socket, string name, string role, string ownerToken, string participantToken)
    {
        lock (room)
        {
            // A returning participant token keeps its member id; the owner token makes the owner.
            var previous = room.Members.FirstOrDefault(m => participantToken.Length > 0 && m.ParticipantToken == participantToken && !m.Connected);
            if (previous is not null) room.Members.Remove(previous);
            var member = new Member
            {
                Id = previous?.Id ?? Guid.NewGuid().ToString("N")[..12], Name = name, Role = string.IsNullOrWhiteSpace(role) ? "Beobachter" : role,
                ParticipantToken = previous?.ParticipantToken ?? Token(), Socket = socket, IsOwner = ownerToken.Length > 0 && ownerToken == room.OwnerToken
            };
            if (member.IsOwner) foreach (var other in room.Members) other.IsOwner = false;
            room.Members.Add(member);
            Normalize(room);
            return member;
        }
    }

    static async Task HandleAsync(Room room, Member sender, JsonObject message)
    {
        var type = message["type"]?.GetValue<string>() ?? "";
        var presenceChanged = false;
        lock (room)
        {
            var target = room.Members.FirstOrDefault(m => m.Connected && m.Id == message["targetId"]?.GetValue<string>());
            switch (type)
            {
                case "role-change" when sender.IsOwner && target is not null:
                    target.Role = message["newRole"]?.GetValue<string>() ?? target.Role;
                    if (target.IsDecisionAuthority && !target.Role.Contains("Leiter", StringComparison.OrdinalIgnoreCase)) target.IsDecisionAuthority = false;
                    presenceChanged = true;
                    break;
                case "iracing-host-change" when sender.IsOwner && target is not null:
                    foreach (var member in room.Members) member.IsIRacingHost = member == target;
                    presenceChanged = true;
                    break;
                case "iracing-capability":
                    sender.IRacingConnected = message["iRacingConnected"]?.GetValue<bool>() ?? false;
                    sender.RemoteCommandsEnabled = message["remoteCommandsEnabled"]?.GetValue<bool>() ?? false;
                    presenceChanged = true;
                    break;
            }
            if (presenceChanged) Normalize(room);
        }
        // A review change that names the revision it was made on is refused once another change
        // got there first; an accepted one carries the next revision.
        if (message["compareReviewRevision"]?.GetValue<bool>() == true && message["incident"] is JsonObject incident)
        {
            var id = incident["id"]?.GetValue<string>() ?? "";
            var expected = message["expectedReviewRevision"]?.GetValue<long>() ?? 0;
            long revision;
            lock (room)
            {
                revision = room.ReviewRevisions.GetValueOrDefault(id);
                if (revision == expected) room.ReviewRevisions[id] = ++revision;
                else revision = -1;
            }
            if (revision < 0)
            {
                await SendAsync(sender, new JsonObject { ["type"] = "delivery-error", ["requestId"] = message["requestId"]?.DeepClone(), ["incidentId"] = id, ["text"] = "Der Vorfall " + id + " wurde inzwischen von einem anderen Mitglied geändert." });
                return;
            }
            incident["reviewRevision"] = revision;
        }
        message["senderId"] = sender.Id;
        message["senderRole"] = sender.Role;
        message["senderIsOwner"] = sender.IsOwner;
        message["senderIsIRacingHost"] = sender.IsIRacingHost;
        message["senderIsDecisionAuthority"] = sender.IsDecisionAuthority;
        foreach (var member in Connected(room)) await SendAsync(member, message);
        if (presenceChanged) await PublishPresenceAsync(room);
    }

    static async Task LeaveAsync(Room room, Member leaving)
    {
        Member? newOwner = null;
        lock (room)
        {
            leaving.Connected = false;
            leaving.IsIRacingHost = leaving.IsDecisionAuthority = false;
            if (leaving.IsOwner && room.Members.FirstOrDefault(m => m.Connected) is { } next)
            {
                leaving.IsOwner = false;
                newOwner = next;
                newOwner.IsOwner = true;
                room.OwnerToken = Token();
            }
            Normalize(room);
        }
        if (newOwner is not null)
            await SendAsync(newOwner, new JsonObject { ["type"] = "owner-transfer", ["ownerToken"] = room.OwnerToken, ["senderRole"] = newOwner.Role });
        await PublishPresenceAsync(room);
    }

    /// <summary>Exactly one decision authority (a leader, else the owner) and one iRacing host.</summary>
    static void Normalize(Room room)
    {
        var connected = room.Members.Where(m => m.Connected).ToList();
        if (connected.Count == 0) return;
        if (connected.Count(m => m.IsDecisionAuthority) != 1)
        {
            var authority = connected.FirstOrDefault(m => m.IsDecisionAuthority)
                ?? connected.FirstOrDefault(m => m.Role.Contains("Leiter", StringComparison.OrdinalIgnoreCase))
                ?? connected.FirstOrDefault(m => m.IsOwner) ?? connected[0];
            foreach (var member in connected) member.IsDecisionAuthority = member == authority;
        }
        if (connected.Count(m => m.IsIRacingHost) != 1)
        {
            var host = connected.FirstOrDefault(m => m.IsIRacingHost) ?? connected.FirstOrDefault(m => m.IRacingConnected)
                ?? connected.FirstOrDefault(m => m.IsOwner) ?? connected[0];
            foreach (var member in connected) member.IsIRacingHost = member == host;
        }
    }

    static Task PublishPresenceAsync(Room room)
    {
        JsonObject presence;
        Member[] members;
        lock (room)
        {
            members = [.. room.Members.Where(m => m.Connected)];
            presence = new JsonObject
            {
                ["type"] = "presence", ["sender"] = "Relay",
                ["members"] = new JsonArray([.. members.Select(m => (JsonNode)new JsonObject
                {
                    ["id"] = m.Id, ["name"] = m.Name, ["role"] = m.Role, ["isOwner"] = m.IsOwner, ["iRacingConnected"] = m.IRacingConnected,
                    ["isIRacingHost"] = m.IsIRacingHost, ["isDecisionAuthority"] = m.IsDecisionAuthority, ["remoteCommandsEnabled"] = m.RemoteCommandsEnabled
                })])
            };
        }
        return Task.WhenAll(members.Select(m => SendAsync(m, presence)));
    }

    static Member[] Connected(Room room) { lock (room) return [.. room.Members.Where(m => m.Connected)]; }

    static async Task SendAsync(Member member, JsonObject message)
    {
        var bytes = Encoding.UTF8.GetBytes(message.ToJsonString(Json));
        await member.SendGate.WaitAsync();
        try { if (member.Socket.State == WebSocketState.Open) await member.Socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
        catch (WebSocketException) { }
        finally { member.SendGate.Release(); }
    }

    static async Task<string?> ReceiveAsync(WebSocket socket)
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);
        return Encoding.UTF8.GetString(message.ToArray());
    }

    static string Code(int length) => string.Concat(Enumerable.Range(0, length).Select(_ => Letters[RandomNumberGenerator.GetInt32(Letters.Length)]));

    static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
}
