namespace BridaLor.Models;

/// <summary>
/// What a Calnevo device said about itself in the identify handshake (README, "Serial line
/// protocol"), and the port it answered on. Device is "WIND", "HYDRO" or "RUMBLE".
/// </summary>
public sealed class DeviceInfo
{
    public string Device { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string Firmware { get; set; } = string.Empty;
    public string Hardware { get; set; } = string.Empty;
    public string SerialNumber { get; set; } = string.Empty;
    public string PortName { get; set; } = string.Empty;

    public override string ToString() => $"{Device} · {PortName}";
}
