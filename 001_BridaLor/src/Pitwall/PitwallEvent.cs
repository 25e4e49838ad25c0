namespace BridaLor.Pitwall;

/// <summary>An entry of the pit wall's event list, with the place in the session it happened.</summary>
public sealed record PitwallEvent(string Time, string Car, string Message, string Driver, string Team)
{
    public int ClassId { get; init; } = -1;
    public int CarIdx { get; init; } = -1;
    public string Number { get; init; } = string.Empty;
    public string SessionIdentity { get; init; } = string.Empty;
    public int SessionNumber { get; init; } = -1;
    public double SessionTime { get; init; } = -1;
}
