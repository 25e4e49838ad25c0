using DalraTor.Module.Rooms;

namespace BridaLor.Pitwall;

/// <summary>
/// What a member shares with the room, about 60 times a second: the car, its fuel and position, and
/// what the driver allows the pit wall to see and do (inputs, pit access, control steps).
/// </summary>
public sealed record TeamCarData(string SessionId, string Track, string Number, string Driver, string Team,
    float? FuelLitres, int? Lap, float? LapPercent, float SpeedKph, bool? InPit, int Incidents,
    string? TireType, TeamCarControls? Controls, TeamPitSettings? PitSettings, TeamDriverInputs? Inputs,
    bool? InputSharing, TeamPitAccess? PitAccess, string[]? AvailableAdjustments, double? SampleTime);

/// <summary>The driver's leave for pit orders: the pit service version it handles and the grant an order must carry.</summary>
public sealed record TeamPitAccess(int ServiceVersion, string Grant, double SessionTime);

/// <summary>Traction control, ABS and brake bias as the car reports them.</summary>
public sealed record TeamCarControls(float? Tc, float? Abs, float? BrakeBias)
{
    public static bool Valid(TeamCarControls? controls)
        => controls is not null && (controls.Tc ?? controls.Abs ?? controls.BrakeBias) is not null &&
           new[] { controls.Tc, controls.Abs, controls.BrakeBias }.All(v => v is not { } value || float.IsFinite(value));

    /// <summary>Null when the car reports none of the three; values that are not finite count as missing.</summary>
    public static TeamCarControls? Capture(float? tc, float? abs, float? brakeBias)
    {
        static float? Real(float? value) => value is { } v && float.IsFinite(v) ? v : null;
        var controls = new TeamCarControls(Real(tc), Real(abs), Real(brakeBias));
        return Valid(controls) ? controls : null;
    }
}

/// <summary>One sample of the driver's inputs for the pit wall's input chart; pedals 0..1, steering in radians.</summary>
public sealed record TeamDriverInputs(double SessionTime, string StreamId, float? Throttle, float? Brake, float? Clutch,
    float? Steering, bool? AbsActive, bool? TcActive)
{
    public static bool Valid(TeamDriverInputs? inputs)
        => inputs is not null && double.IsFinite(inputs.SessionTime) && inputs.SessionTime >= 0 &&
           !string.IsNullOrEmpty(inputs.StreamId) && inputs.StreamId.Length <= 64 &&
           new[] { inputs.Throttle, inputs.Brake, inputs.Clutch }.All(v => v is not { } p || p is >= 0 and <= 1) &&
           (inputs.Steering is not { } steering || float.IsFinite(steering));
}

/// <summary>The inputs followed by the input chart: the stream they belong to and whether they are fresh (under 1 s old).</summary>
public sealed record PitwallInputSelection(string Identity, TeamDriverInputs? Inputs, bool Fresh);

/// <summary>The room as the server last sent it to this member.</summary>
public sealed class TeamState
{
    public int ProtocolVersion { get; init; }
    public string SelfId { get; init; } = "";
    public string RoomCode { get; init; } = "";
    /// <summary>The member that may set every role, the policy and offer the room to another member.</summary>
    public string OwnerId { get; init; } = "";
    /// <summary>Whether a member may switch its own role.</summary>
    public bool SelfRoleSwitch { get; init; }
    /// <summary>A pending ownership offer to TransferTo; its id goes to the owner and the offered member.</summary>
    public string? TransferId { get; init; }
    public string? TransferTo { get; init; }
    public string Notes { get; init; } = "";
    /// <summary>Notes are saved only with this revision; each save raises it by one.</summary>
    public long NotesRevision { get; init; }
    /// <summary>The answer to this member's last pit order.</summary>
    public TeamPitResult? PitResult { get; init; }
    /// <summary>A pit order for this member's car, repeated in every state until it is answered.</summary>
    public TeamPitDelivery? PitDelivery { get; init; }
    public TeamMember[] Members { get; init; } = [];
}

/// <summary>A member of the room; Role is "Fahrer" or "Renningenieur", AgeSeconds the age of its Data.</summary>
public sealed class TeamMember
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Role { get; init; } = "";
    public bool CanViewPitwall { get; init; }
    public double AgeSeconds { get; init; }
    public TeamCarData? Data { get; init; }
}

/// <summary>Status is "sent", "rejected", "expired" or "failed".</summary>
public sealed record TeamPitResult(string Id, string Status);

/// <summary>A pit order relayed to the driver it targets, with the member that sent it.</summary>
public sealed record TeamPitDelivery(string SourceId, TeamPitRequest Request);

/// <summary>A frame the client sends to the room; everything after the data is optional.</summary>
public sealed class TeamCommand(string type, TeamCarData? data, string? memberId = null, string? role = null, string? transferId = null,
    bool? enabled = null, string? notes = null, long? revision = null, TeamPitRequest? pitRequest = null)
{
    public string Type { get; } = type;
    public TeamCarData? Data { get; } = data;
    public string? MemberId { get; } = memberId;
    public string? Role { get; } = role;
    public string? TransferId { get; } = transferId;
    public bool? Enabled { get; } = enabled;
    public string? Notes { get; } = notes;
    public long? Revision { get; } = revision;
    public TeamPitRequest? PitRequest { get; } = pitRequest;
}

public sealed record TeamCreate(string Name, string RoomName, string? Password);

public sealed record TeamCreated(string RoomCode, string AccessKey, string OwnerKey, bool CustomPassword);

/// <summary>A refused or failed connection to the team server; Status 0 means unreachable, 408 a timeout.</summary>
public sealed class TeamConnectionException(int status, string? error, string message) : Exception(message)
{
    public int Status { get; } = status;
    public string? Error { get; } = error;

    public static TeamConnectionException For(int status, string? error)
    {
        string message = status switch
        {
            0 => "Teamserver nicht erreichbar.",
            408 => "Zeitüberschreitung: Der Teamserver antwortet nicht.",
            401 => "Bitte unter Mein Account anmelden.",
            403 => "Bitte Raumcode und Raumpasswort prüfen.",
            404 => "Raum nicht gefunden. Bitte Raumcode prüfen.",
            429 => "Zu viele Versuche. Bitte kurz warten.",
            _ => $"Der Teamserver hat abgelehnt ({status})."
        };
        return new(status, error, string.IsNullOrWhiteSpace(error) ? message : message + " (" + error.Trim() + ")");
    }
}

public static class TeamRoomPassword
{
    /// <summary>8 to 64 characters, with no space at the start or end.</summary>
    public static bool IsValid(string? password)
        => password is not null && password.Trim() == password && password.Length is >= 8 and <= 64;
}

public static class TeamPitPolicy
{
    /// <summary>A pit order names its request, target, grant, session, car and driver, asks for 0 to 300 L and at most a valid step.</summary>
    public static bool Valid(TeamPitRequest? request)
        => request is not null &&
           new[] { request.Id, request.TargetId, request.Grant, request.SessionId, request.Number, request.Driver }.All(s => !string.IsNullOrWhiteSpace(s)) &&
           double.IsFinite(request.SessionTime) && request.SessionTime >= 0 && request.FuelLitres is >= 0 and <= 300 &&
           (request.Adjustment is null || request.Adjustment.IsValid);
}

public static class TeamVehicleMatcher
{
    /// <summary>
    /// The cars the room shares for this session, by car number: only from a connected room of the
    /// same kind (example or live) received under 3 s ago, and per number the freshest member's data.
    /// </summary>
    public static IReadOnlyDictionary<string, TeamCarData> Match(TeamRoomSnapshot room, string session, bool example)
    {
        var cars = new Dictionary<string, TeamCarData>();
        if (room.State is null || !room.IsConnected || room.IsExample != example || !(room.ReceiveAge < 3) || string.IsNullOrEmpty(session))
            return cars;
        foreach (var member in room.State.Members.Where(m => m.Data is not null && m.AgeSeconds >= 0 && m.AgeSeconds + room.ReceiveAge < 3).OrderBy(m => m.AgeSeconds))
            if (member.Data!.SessionId == session && !string.IsNullOrEmpty(member.Data.Number))
                cars.TryAdd(member.Data.Number, member.Data);
        return cars;
    }
}
