/*
 * Plain holder for wind status: the static flag and level, connection and ignition flags, a
 * telemetry snapshot starting disconnected, and current and previous outputs.
 */
using BridaLor.Telemetry;

namespace BridaLor.Wind;

public sealed class WindState
{
    public bool StaticEnabled { get; set; }
    public int StaticPower { get; set; }

    public bool IsConnected { get; set; }
    public bool IgnitionActive { get; set; }

    public double CurrentSpeed => Telemetry.SpeedKmh;

    public UnifiedTelemetryData Telemetry { get; set; } =
        UnifiedTelemetryData.Disconnected();

    public WindOutput CurrentOutput { get; set; } = new();
    public WindOutput LastOutput { get; set; } = new();
}
