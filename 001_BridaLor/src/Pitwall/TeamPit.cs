namespace BridaLor.Pitwall;

/// <summary>
/// The pit service the local car has selected in the sim. Flag bits: 1, 2, 4, 8 the four tyres,
/// 16 fuel, 64 the fast repair.
/// </summary>
public sealed record TeamPitSettings(int? Flags, float? FuelLitres, bool? AutoFuelEnabled, bool? AutoFuelActive)
{
    /// <summary>Null when the sim sent none of the values.</summary>
    public static TeamPitSettings? Capture(int? flags, float? fuelLitres, bool? autoFuelEnabled, bool? autoFuelActive)
        => flags is null && fuelLitres is null && autoFuelEnabled is null && autoFuelActive is null
            ? null
            : new(flags, fuelLitres, autoFuelEnabled, autoFuelActive);

    /// <summary>True when the settings hold the flags or the fuel amount, and that amount is a real one.</summary>
    public static bool Valid(TeamPitSettings? settings)
        => settings is { Flags: not null } or { FuelLitres: not null } &&
           (settings.FuelLitres is not { } fuel || float.IsFinite(fuel) && fuel >= 0);

    /// <summary>Whether the service with this flag bit is selected; null when the flags are unknown.</summary>
    public bool? Flag(int bit) => Flags is { } flags ? (flags & bit) != 0 : null;

    /// <summary>A switch the sim sends as a float: non-zero is on; missing or not finite is unknown.</summary>
    public static bool? Switch(float? value) => value is { } v && float.IsFinite(v) ? v != 0 : null;
}

/// <summary>A pit-wall request for the car of the driver with TargetId: pit service, or one control step.</summary>
public sealed record TeamPitRequest(string Id, string TargetId, string Grant, string SessionId, string Number,
    string Driver, double SessionTime, int FuelLitres, bool ChangeTires, bool? FastRepair,
    TeamControlAdjustment? Adjustment);

/// <summary>One step of brake bias ("BB"), traction control ("TC") or ABS, up (+1) or down (-1).</summary>
public sealed record TeamControlAdjustment(string Control, int Direction)
{
    public bool IsValid => Control is "BB" or "TC" or "ABS" && Direction is 1 or -1;

    public string Action => Control + (Direction > 0 ? "+" : "-");
}
