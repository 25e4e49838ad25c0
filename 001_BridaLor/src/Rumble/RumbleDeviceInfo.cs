using BridaLor.Models;

namespace BridaLor.Rumble;

/// <summary>
/// The Rumble pedal kit that RumbleController found: its port, its motor count (the sixth field of
/// its IDENTITY line) and what else it said about itself.
/// </summary>
public sealed class RumbleDeviceInfo
{
    public required DeviceInfo Info { get; init; }

    public string PortName => Info.PortName;

    public int MotorCount { get; init; }
}
