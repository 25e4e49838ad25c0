using System.IO;
using System.IO.Ports;
using BridaLor.Services;

namespace BridaLor.Models;

/// <summary>
/// An identified device and the serial port DeviceManager keeps open for it. Commands are ASCII
/// lines; a failed write marks the device disconnected, so the next scan drops it.
/// </summary>
public sealed class ConnectedDevice : IDisposable
{
    private readonly SerialPort _port;
    private readonly object _writeLock = new();
    private bool _failed;

    public ConnectedDevice(DeviceInfo info, SerialPort port)
    {
        Info = info;
        _port = port;
    }

    public DeviceInfo Info { get; }

    public bool IsConnected => !_failed && _port.IsOpen;

    public bool SendCommand(string command)
    {
        lock (_writeLock)
        {
            if (!IsConnected)
            {
                return false;
            }

            try
            {
                _port.WriteLine(command);
                return true;
            }
            catch (Exception ex) when (ex is IOException or TimeoutException or InvalidOperationException or UnauthorizedAccessException)
            {
                _failed = true;
                DebugLogger.Log($"{Info.Device} on {Info.PortName} stopped answering: {ex.Message}");
                return false;
            }
        }
    }

    public void Dispose()
    {
        lock (_writeLock)
        {
            _failed = true;
            try { _port.Close(); } catch (IOException) { }
            _port.Dispose();
        }
    }
}
