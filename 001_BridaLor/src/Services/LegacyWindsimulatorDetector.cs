using System.IO;
using System.IO.Ports;
using System.Text;

namespace BridaLor.Services;

/// <summary>
/// A wind simulator that still runs the original SimHub firmware, on the port it answered on.
/// </summary>
public sealed class LegacyWindsimulatorInfo
{
    public string PortName { get; set; } = "";
    public string FirmwareRevision { get; set; } = "";

    public override string ToString() => $"WIND (SimHub) · {PortName}";
}

/// <summary>
/// Looks for wind simulators with the original firmware on the serial ports that no recognised
/// device holds. Such a board does not know IDENTIFY; asked VERSION at 115200 baud it answers
/// WINDSIM,&lt;revision&gt; (README, "Serial line protocol"). Ports are probed side by side.
/// </summary>
public static class LegacyWindsimulatorDetector
{
    private const int TimeoutMs = 2500;

    public static async Task<IReadOnlyList<LegacyWindsimulatorInfo>> FindAsync(string[] excludePorts)
    {
        var probes = SerialPort.GetPortNames()
            .Except(excludePorts, StringComparer.OrdinalIgnoreCase)
            .Select(port => Task.Run(() => Probe(port)));
        return (await Task.WhenAll(probes)).OfType<LegacyWindsimulatorInfo>().ToList();
    }

    private static LegacyWindsimulatorInfo? Probe(string portName)
    {
        try
        {
            using var port = new SerialPort(portName, 115200) { Encoding = Encoding.ASCII, NewLine = "\n", ReadTimeout = 200, WriteTimeout = 250 };
            port.Open();
            var deadline = Environment.TickCount64 + TimeoutMs;
            while (Environment.TickCount64 < deadline)
            {
                // Repeated, because the board restarts when the port opens.
                port.WriteLine("VERSION");
                try
                {
                    var line = port.ReadLine().Trim();
                    if (line.StartsWith("WINDSIM,", StringComparison.Ordinal))
                        return new LegacyWindsimulatorInfo { PortName = portName, FirmwareRevision = line["WINDSIM,".Length..].Trim() };
                }
                catch (TimeoutException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            DebugLogger.Log($"Port {portName} was not probed for a wind simulator: {ex.Message}");
        }
        return null;
    }
}
