using System.IO;
using System.IO.Ports;
using System.Text;
using BridaLor.Models;

namespace BridaLor.Services;

/// <summary>
/// Finds the WIND and HYDRO devices on the serial ports and keeps their ports open. A scan sends
/// IDENTIFY to every port that is neither held nor protected and keeps the ports that answer
/// IDENTITY=WIND,... or IDENTITY=HYDRO,... (README, "Serial line protocol"). Ports are scanned at
/// most every RescanInterval, unless AllowImmediateRescan is called.
/// </summary>
public sealed class DeviceManager : IDisposable
{
    public const int BaudRate = 115200;
    private const int RescanIntervalMs = 5000;
    private const int IdentifyTimeoutMs = 2000;
    private const int IdentifyRepeatMs = 500;

    private readonly List<ConnectedDevice> _devices = new();
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private long _nextScanTimestamp;
    private bool _isDisposed;

    /// <summary>
    /// The serial ports a scan looks at: the system's ports, unless pointed elsewhere (a
    /// pseudo-terminal, for example, which the system does not list).
    /// </summary>
    public static Func<string[]> PortNames { get; set; } = SerialPort.GetPortNames;

    public async Task<bool> RefreshDevicesAsync(string[] protectedPorts)
    {
        await _refreshGate.WaitAsync();
        try
        {
            if (_isDisposed)
            {
                return false;
            }

            var changed = DropLostDevices();
            if (Environment.TickCount64 < _nextScanTimestamp)
            {
                return changed;
            }

            var skipped = new HashSet<string>(
                GetDevicesSnapshot().Select(device => device.Info.PortName).Concat(protectedPorts ?? []),
                StringComparer.OrdinalIgnoreCase);

            foreach (var portName in PortNames().Distinct(StringComparer.OrdinalIgnoreCase).Where(name => !skipped.Contains(name)))
            {
                var identified = await Task.Run(() => Identify(portName));
                if (identified is null)
                {
                    continue;
                }

                var (info, _, port) = identified.Value;
                if (info.Device is "WIND" or "HYDRO")
                {
                    lock (_devices)
                    {
                        if (_isDisposed)
                        {
                            ClosePort(port);
                            return false;
                        }

                        _devices.Add(new ConnectedDevice(info, port));
                    }

                    DebugLogger.Log($"{info.Device} found on {portName} (firmware {info.Firmware}, serial {info.SerialNumber}).");
                    changed = true;
                }
                else
                {
                    ClosePort(port);
                }
            }

            _nextScanTimestamp = Environment.TickCount64 + RescanIntervalMs;
            return changed;
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    public void AllowImmediateRescan()
    {
        _nextScanTimestamp = 0;
    }

    public ConnectedDevice? GetHydroDevice() => FindDevice("HYDRO");

    public ConnectedDevice? GetWindDevice() => FindDevice("WIND");

    public List<ConnectedDevice> GetDevicesSnapshot()
    {
        lock (_devices)
        {
            return _devices.ToList();
        }
    }

    /// <summary>
    /// Opens the port, sends IDENTIFY every IdentifyRepeatMs (a board may still be starting) and
    /// waits up to IdentifyTimeoutMs for an IDENTITY line. On an answer the port stays open and is
    /// handed back with the extra fields that follow the serial number; otherwise it is closed.
    /// </summary>
    internal static (DeviceInfo Info, string[] Extra, SerialPort Port)? Identify(string portName)
    {
        var port = new SerialPort(portName, BaudRate)
        {
            Encoding = Encoding.ASCII,
            NewLine = "\n",
            ReadTimeout = 100,
            WriteTimeout = 250
        };

        try
        {
            port.Open();
            var deadline = Environment.TickCount64 + IdentifyTimeoutMs;
            long nextQuery = 0;
            while (Environment.TickCount64 < deadline)
            {
                if (Environment.TickCount64 >= nextQuery)
                {
                    port.WriteLine("IDENTIFY");
                    nextQuery = Environment.TickCount64 + IdentifyRepeatMs;
                }

                string line;
                try
                {
                    line = port.ReadLine().Trim();
                }
                catch (TimeoutException)
                {
                    continue;
                }

                if (!line.StartsWith("IDENTITY=", StringComparison.Ordinal))
                {
                    continue;
                }

                var fields = line["IDENTITY=".Length..].Split(',').Select(field => field.Trim()).ToArray();
                if (fields.Length < 5 || fields[0].Length == 0)
                {
                    continue;
                }

                var info = new DeviceInfo
                {
                    Device = fields[0].ToUpperInvariant(),
                    Model = fields[1],
                    Firmware = fields[2],
                    Hardware = fields[3],
                    SerialNumber = fields[4],
                    PortName = portName
                };
                return (info, fields[5..], port);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or TimeoutException)
        {
            DebugLogger.Log($"Port {portName} could not be identified: {ex.Message}");
        }

        ClosePort(port);
        return null;
    }

    internal static void ClosePort(SerialPort port)
    {
        try
        {
            port.Close();
        }
        catch (IOException)
        {
        }

        port.Dispose();
    }

    private ConnectedDevice? FindDevice(string deviceType)
    {
        lock (_devices)
        {
            return _devices.FirstOrDefault(device => device.IsConnected && device.Info.Device == deviceType);
        }
    }

    /// <summary>
    /// A device whose port failed or left the system's list is closed and dropped.
    /// </summary>
    private bool DropLostDevices()
    {
        var present = new HashSet<string>(PortNames(), StringComparer.OrdinalIgnoreCase);
        List<ConnectedDevice> lost;
        lock (_devices)
        {
            lost = _devices.Where(device => !device.IsConnected || !present.Contains(device.Info.PortName)).ToList();
            _devices.RemoveAll(lost.Contains);
        }

        foreach (var device in lost)
        {
            DebugLogger.Log($"{device.Info.Device} on {device.Info.PortName} is gone.");
            device.Dispose();
        }

        return lost.Count > 0;
    }

    public void Dispose()
    {
        lock (_devices)
        {
            _isDisposed = true;
            foreach (var device in _devices)
            {
                device.Dispose();
            }

            _devices.Clear();
        }
    }
}
