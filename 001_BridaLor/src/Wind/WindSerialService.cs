/*
 * Drives two fans over a serial port at 115200 baud, using ASCII newline-terminated lines and 250
 * ms timeouts. Connect first closes any previous port. SendWind clamps both powers and skips a
 * command identical to the last one written.
 */
using System.IO.Ports;

namespace BridaLor.Wind;

public sealed class WindSerialService : IDisposable
{
    private SerialPort? _serialPort;
    /// <summary>
    /// Cleared on disconnect, so the first command after reconnecting is always written.
    /// </summary>
    private string? _lastCommand;

    public bool IsConnected => _serialPort?.IsOpen == true;

    public void Connect(string portName)
    {
        Disconnect();

        _serialPort = new SerialPort(
            portName,
            115200)
        {
            Encoding = System.Text.Encoding.ASCII,
            NewLine = "\n",
            ReadTimeout = 250,
            WriteTimeout = 250
        };

        _serialPort.Open();
    }

    public void Disconnect()
    {
        if (_serialPort is null)
        {
            return;
        }

        try
        {
            _serialPort.Close();
        }
        catch
        {
        }

        _serialPort.Dispose();
        _serialPort = null;
        _lastCommand = null;
    }

    public void SendWind(
        int leftPower,
        int rightPower)
    {
        if (!IsConnected)
        {
            return;
        }

        leftPower = Math.Clamp(
            leftPower,
            0,
            100);

        rightPower = Math.Clamp(
            rightPower,
            0,
            100);

        var command =
            $"SET_WIND={leftPower},{rightPower}";

        if (command == _lastCommand)
        {
            return;
        }

        // Recorded before the write, so a write whose exception is swallowed is not repeated until
        // the values change.
        _lastCommand = command;

        try
        {
            _serialPort!.WriteLine(command);
        }
        catch
        {
        }
    }

    public void StopFans()
    {
        SendWind(0, 0);
    }

    public void Dispose()
    {
        Disconnect();
    }
}
