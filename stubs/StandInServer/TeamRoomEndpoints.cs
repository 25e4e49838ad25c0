// Stand-in for the team room server that PitwallTeamClient talks to (/team/rooms, /team/ws); the
// real server can't be had. Rooms live in memory. POST /team/rooms creates a room; the WebSocket at
// /team/ws?room=CODE&name=NAME joins it with the room password (X-Pitwall-Password, base64 of
// UTF-8) and, for the owner, X-Pitwall-Owner. Every member gets the room state (protocol 9) ten
// times a second. A pit order goes to its target member as "pitDelivery" in that member's state
// until the target answers with "pit-result"; the answer comes back to the sender as "pitResult".
// It answers unpaid: a member can view the Pitwall (canViewPitwall) only when its Bearer token was
// granted through POST /team/test/pitwall-grants, which only a test's own call uses; the operations
// leave (POST /team/operations/unlock) is always refused.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandInServer;

public static class TeamRoomEndpoints
{
    const int Protocol = 9;

    sealed class Room
    {
        public string Code = "", Password = "", OwnerKey = "", OwnerId = "", Notes = "";
        public long NotesRevision;
        public bool SelfRoles = true;
        public string? TransferId, TransferTo;
        public readonly List<Member> Members = [];
    }

    sealed class Member
    {
        public string Id = "", Name = "", Role = "Fahrer";
        public bool CanViewPitwall;
        public JsonNode? Data, Delivery;
        public JsonObject? PitResult;
        public DateTime DataAt = DateTime.UtcNow, DeliveryAt;
        public string DeliveryFrom = "";
    }

    sealed record CreateRequest(string? Name, string? RoomName, string? Password);
    sealed record GrantRequest(string Token);

    static readonly ConcurrentDictionary<string, Room> Rooms = new();
    static readonly ConcurrentDictionary<string, bool> PitwallTokens = new();

    public static void Map(WebApplication app)
    {
        app.MapPost("/team/test/pitwall-grants", (GrantRequest grant) =>
        {
            PitwallTokens[grant.Token] = true;
            return Results.NoContent();
        });

        // The operations leave is a paid access check: the stand-in always refuses it.
        app.MapPost("/team/operations/unlock", (HttpContext context) => Refuse(context, 403, "operations-locked"));

        app.MapPost("/team/rooms", (CreateRequest body, HttpContext context) =>
        {
            if (string.IsNullOrWhiteSpace(body.Name) || string.IsNullOrWhiteSpace(body.RoomName))
                return Refuse(context, 400, "name-required");
            if (body.Password is { } password && (password.Trim() != password || password.Length is < 8 or > 64))
                return Refuse(context, 400, "password-invalid");
            var room = CreateRoom(body.Password);
            return Results.Json(new { roomCode = room.Code, accessKey = room.Password, ownerKey = room.OwnerKey, customPassword = body.Password is not null });
        });

        app.Map("/team/ws", async (HttpContext context) =>
        {
            if (!context.WebSockets.IsWebSocketRequest) { await Refuse(context, 400, "websocket-required").ExecuteAsync(context); return; }
            string code = context.Request.Query["room"].ToString(), name = context.Request.Query["name"].ToString().Trim();
            if (!Rooms.TryGetValue(code, out var room)) { await Refuse(context, 404, "room-not-found").ExecuteAsync(context); return; }
            string password;
            try { password = Encoding.UTF8.GetString(Convert.FromBase64String(context.Request.Headers["X-Pitwall-Password"].ToString())); }
            catch (FormatException) { password = ""; }
            if (name.Length == 0 || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(password), Encoding.UTF8.GetBytes(room.Password)))
            { await Refuse(context, 403, "access-denied").ExecuteAsync(context); return; }
            string authorization = context.Request.Headers.Authorization.ToString();
            string? token = authorization.StartsWith("Bearer ", StringComparison.Ordinal) ? authorization[7..] : null;
            var member = new Member { Id = NewToken()[..12], Name = name, CanViewPitwall = token is not null && PitwallTokens.ContainsKey(token) };
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            lock (room)
            {
                room.Members.Add(member);
                if (context.Request.Headers["X-Pitwall-Owner"].ToString() == room.OwnerKey) room.OwnerId = member.Id;
            }
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
            var push = Push(room, member, socket, stop.Token);
            try { await Read(room, member, socket, stop.Token); }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or JsonException) { }
            finally
            {
                stop.Cancel();
                lock (room) room.Members.Remove(member);
                try { await push; } catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
            }
        });
    }

    /// <summary>Opens a room; the account stand-in uses it for planned team rooms.</summary>
    internal static (string Code, string Password, string OwnerKey) CreateRoom(string? password = null)
    {
        var room = new Room { Code = NewCode(), OwnerKey = NewToken() };
        room.Password = password ?? NewToken();
        Rooms[room.Code] = room;
        return (room.Code, room.Password, room.OwnerKey);
    }

    static async Task Push(Room room, Member member, WebSocket socket, CancellationToken token)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(100));
        while (await timer.WaitForNextTickAsync(token))
        {
            byte[] bytes;
            lock (room) bytes = Encoding.UTF8.GetBytes(State(room, member).ToJsonString());
            await socket.SendAsync(bytes, WebSocketMessageType.Text, true, token);
        }
    }

    static JsonObject State(Room room, Member self)
    {
        var now = DateTime.UtcNow;
        // A delivery the target did not answer within 5 s expires; the sender learns so.
        foreach (var target in room.Members.Where(m => m.Delivery is not null && now - m.DeliveryAt > TimeSpan.FromSeconds(5)))
            Answer(room, target, "expired");
        var members = new JsonArray();
        foreach (var m in room.Members)
            members.Add(new JsonObject
            {
                ["id"] = m.Id, ["name"] = m.Name, ["role"] = m.Role, ["canViewPitwall"] = m.CanViewPitwall,
                ["ageSeconds"] = (now - m.DataAt).TotalSeconds, ["data"] = m.Data?.DeepClone()
            });
        return new JsonObject
        {
            ["protocolVersion"] = Protocol, ["selfId"] = self.Id, ["roomCode"] = room.Code, ["ownerId"] = room.OwnerId,
            ["selfRoleSwitch"] = room.SelfRoles, ["notes"] = room.Notes, ["notesRevision"] = room.NotesRevision,
            ["transferId"] = room.TransferTo == self.Id || room.OwnerId == self.Id ? room.TransferId : null, ["transferTo"] = room.TransferTo,
            ["pitResult"] = self.PitResult?.DeepClone(), ["pitDelivery"] = self.Delivery?.DeepClone(), ["members"] = members
        };
    }

    static async Task Read(Room room, Member member, WebSocket socket, CancellationToken token)
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, token);
            if (result.MessageType == WebSocketMessageType.Close) return;
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;
            var command = JsonNode.Parse(message.ToArray()) as JsonObject;
            message.SetLength(0);
            if (command is not null) lock (room) Handle(room, member, command);
        }
    }

    static void Handle(Room room, Member member, JsonObject command)
    {
        bool owner = room.OwnerId == member.Id;
        string? memberId = (string?)command["memberId"], transferId = (string?)command["transferId"];
        switch ((string?)command["type"])
        {
            case "telemetry":
                member.Data = command["data"]?.DeepClone(); member.DataAt = DateTime.UtcNow;
                break;
            case "role" when (string?)command["role"] is "Fahrer" or "Renningenieur" && (owner || memberId == member.Id && room.SelfRoles):
                if (room.Members.Find(m => m.Id == memberId) is { } target) target.Role = (string)command["role"]!;
                break;
            case "notes" when (long?)command["revision"] == room.NotesRevision:
                room.Notes = (string?)command["notes"] ?? ""; room.NotesRevision++;
                break;
            case "self-role-policy" when owner:
                room.SelfRoles = (bool?)command["enabled"] ?? room.SelfRoles;
                break;
            case "owner-offer" when owner && room.Members.Exists(m => m.Id == memberId):
                room.TransferId = NewToken(); room.TransferTo = memberId;
                break;
            case "owner-accept" when transferId is not null && transferId == room.TransferId && room.TransferTo == member.Id:
                room.OwnerId = member.Id; room.TransferId = room.TransferTo = null;
                break;
            case "owner-cancel" when transferId is not null && transferId == room.TransferId && (owner || room.TransferTo == member.Id):
                room.TransferId = room.TransferTo = null;
                break;
            case "pit":
                Relay(room, member, command["pitRequest"] as JsonObject);
                break;
            case "pit-result" when SameRequest(member.Delivery?["request"], command["pitRequest"]):
                string? answer = (string?)command["notes"];
                Answer(room, member, answer is "sent" or "rejected" or "failed" ? answer : "failed");
                break;
        }
    }

    static bool SameRequest(JsonNode? delivered, JsonNode? answered)
        => delivered is not null && (string?)delivered["id"] == (string?)answered?["id"];

    static void Relay(Room room, Member sender, JsonObject? request)
    {
        if (request is null || (string?)request["id"] is not { Length: > 0 } id) return;
        var target = room.Members.Find(m => m.Id == (string?)request["targetId"]);
        var data = target?.Data;
        // Only a member with the Pitwall view may order a stop, and only for the car, driver and
        // session the target reports now, with the pit grant the target handed out.
        bool matches = sender.CanViewPitwall && target is not null && target.Delivery is null && data is not null
            && (string?)data["pitAccess"]?["grant"] is { Length: > 0 } grant && grant == (string?)request["grant"]
            && (string?)data["sessionId"] == (string?)request["sessionId"] && (string?)data["number"] == (string?)request["number"]
            && (string?)data["driver"] == (string?)request["driver"];
        if (!matches) { sender.PitResult = new JsonObject { ["id"] = id, ["status"] = "rejected" }; return; }
        target!.Delivery = new JsonObject { ["sourceId"] = sender.Id, ["request"] = request.DeepClone() };
        target.DeliveryFrom = sender.Id; target.DeliveryAt = DateTime.UtcNow;
    }

    static void Answer(Room room, Member target, string status)
    {
        if (room.Members.Find(m => m.Id == target.DeliveryFrom) is { } source)
            source.PitResult = new JsonObject { ["id"] = target.Delivery?["request"]?["id"]?.DeepClone(), ["status"] = status };
        target.Delivery = null;
    }

    static IResult Refuse(HttpContext context, int status, string error)
    {
        context.Response.Headers["X-Pitwall-Error"] = error;
        return Results.StatusCode(status);
    }

    static string NewCode() => Convert.ToHexString(RandomNumberGenerator.GetBytes(3));
    static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
}
