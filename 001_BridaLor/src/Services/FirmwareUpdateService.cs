using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using BridaLor.Models;
using BridaLor.Settings;

namespace BridaLor.Services;

/// <summary>
/// Firmware updates for WIND and HYDRO devices and for wind simulators with the original SimHub
/// firmware. The package for a device is firmware/{device}.json on the update server; its HEX must
/// match its SHA-256. Flashing releases the device's port, resets the board into its serial
/// bootloader (STK500v1, 115200 baud) and writes the HEX page by page.
/// </summary>
public sealed class FirmwareUpdateService
{
    private const int BootloaderBaudRate = 115200;
    private const int PageSize = 128;
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new(System.Text.Json.JsonSerializerDefaults.Web);
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly Uri _serverAddress;

    public FirmwareUpdateService(Uri? serverAddress = null)
    {
        _serverAddress = serverAddress ?? new Uri(new SettingsService().Load().UpdateServerAddress);
    }

    /// <summary>
    /// Closes the port the app holds for a device before it is flashed; App points it at the
    /// device service.
    /// </summary>
    public static Func<string, Task>? ReleasePortAsync { get; set; }

    public event Action? StateChanged;

    public FirmwareUpdateState State { get; private set; }

    /// <summary>
    /// The checked package, only while it is newer than the device's firmware.
    /// </summary>
    public FirmwarePackage? AvailablePackage { get; private set; }

    public FirmwarePackage? LatestPackage { get; private set; }

    public string? LastError { get; private set; }

    public void Reset()
    {
        AvailablePackage = null;
        LatestPackage = null;
        LastError = null;
        SetState(FirmwareUpdateState.NotChecked);
    }

    public Task CheckAsync(DeviceInfo device) => CheckAsync(device.Device, device.Firmware);

    /// <summary>
    /// The original firmware is always replaced by the current WIND firmware.
    /// </summary>
    public Task CheckAsync(LegacyWindsimulatorInfo device) => CheckAsync("WIND", null);

    public void LaunchUpdate(DeviceInfo device, bool allowNoUpdateFile)
    {
        var package = AvailablePackage ?? (allowNoUpdateFile ? LatestPackage : null)
            ?? throw new InvalidOperationException("Für dieses Gerät liegt keine Firmware-Datei vor.");
        Launch(device.PortName, package);
    }

    public void LaunchUpdate(LegacyWindsimulatorInfo device) =>
        Launch(device.PortName, AvailablePackage ?? throw new InvalidOperationException("Für dieses Gerät liegt keine Firmware-Datei vor."));

    private async Task CheckAsync(string device, string? installedVersion)
    {
        AvailablePackage = null;
        LastError = null;
        SetState(FirmwareUpdateState.Checking);
        try
        {
            var package = await _http.GetFromJsonAsync<FirmwarePackage>(
                new Uri(_serverAddress, "firmware/" + device.ToLowerInvariant() + ".json"), JsonOptions)
                ?? throw new InvalidDataException("Leeres Firmware-Paket.");
            Verify(package, device);
            LatestPackage = package;
            var newer = installedVersion is null
                || UpdateService.ParseVersion(package.Version) > UpdateService.ParseVersion(installedVersion);
            AvailablePackage = newer ? package : null;
            SetState(newer ? FirmwareUpdateState.UpdateAvailable : FirmwareUpdateState.UpToDate);
        }
        catch (Exception ex)
        {
            Fail("Firmware check failed", ex);
        }
    }

    /// <summary>
    /// A package for another device, or one whose HEX does not match its SHA-256, is refused.
    /// </summary>
    private static void Verify(FirmwarePackage package, string device)
    {
        if (!package.Device.Equals(device, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Das Firmware-Paket ist für {package.Device}, nicht für {device}.");
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(package.FirmwareHex)));
        if (!hash.Equals(package.FirmwareSha256.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Die Prüfsumme der Firmware stimmt nicht. Das Update wurde abgelehnt.");
    }

    private void Launch(string portName, FirmwarePackage package)
    {
        Verify(package, package.Device);
        SetState(FirmwareUpdateState.Preparing);
        _ = Task.Run(async () =>
        {
            try
            {
                var image = ParseHex(package.FirmwareHex);
                if (ReleasePortAsync is { } release) await release(portName);
                Flash(portName, image);
                DebugLogger.Log($"Firmware {package.Version} written to {package.Device} on {portName}.");
                AvailablePackage = null;
                SetState(FirmwareUpdateState.UpToDate);
            }
            catch (Exception ex)
            {
                Fail($"Firmware update on {portName} failed", ex);
            }
        });
    }

    /// <summary>
    /// Intel HEX (data, end, extended segment and linear address records) to one image that
    /// starts at address 0; gaps are 0xFF.
    /// </summary>
    internal static byte[] ParseHex(string hex)
    {
        var memory = new Dictionary<int, byte>();
        var baseAddress = 0;
        foreach (var raw in hex.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            if (line[0] != ':') throw new InvalidDataException("Ungültige HEX-Zeile: " + line);
            var bytes = Convert.FromHexString(line[1..]);
            if (bytes.Length < 5 || bytes.Length != bytes[0] + 5 || bytes.Aggregate(0, (sum, b) => sum + b) % 256 != 0)
                throw new InvalidDataException("Ungültige HEX-Zeile: " + line);
            var address = (bytes[1] << 8) | bytes[2];
            switch (bytes[3])
            {
                case 0:
                    for (var i = 0; i < bytes[0]; i++) memory[baseAddress + address + i] = bytes[4 + i];
                    break;
                case 1:
                    return ToImage(memory);
                case 2:
                    baseAddress = ((bytes[4] << 8) | bytes[5]) << 4;
                    break;
                case 4:
                    baseAddress = ((bytes[4] << 8) | bytes[5]) << 16;
                    break;
            }
        }
        throw new InvalidDataException("Der HEX-Datei fehlt der Endsatz.");
    }

    private static byte[] ToImage(Dictionary<int, byte> memory)
    {
        var image = Enumerable.Repeat((byte)0xFF, memory.Count == 0 ? 0 : memory.Keys.Max() + 1).ToArray();
        foreach (var (address, value) in memory) image[address] = value;
        return image;
    }

    private static void Flash(string portName, byte[] image)
    {
        using var port = new SerialPort(portName, BootloaderBaudRate) { ReadTimeout = 1000, WriteTimeout = 1000 };
        port.Open();
        // Dropping and raising DTR resets the board; its bootloader listens for a short while.
        port.DtrEnable = false;
        Thread.Sleep(250);
        port.DtrEnable = true;
        Thread.Sleep(50);
        port.DiscardInBuffer();
        var synced = false;
        for (var attempt = 0; attempt < 10 && !synced; attempt++)
        {
            try { Command(port, 0x30); synced = true; }
            catch (Exception ex) when (ex is TimeoutException or IOException) { port.DiscardInBuffer(); }
        }
        if (!synced) throw new IOException("Der Bootloader des Geräts antwortet nicht.");
        for (var offset = 0; offset < image.Length; offset += PageSize)
        {
            var word = offset / 2;
            Command(port, 0x55, (byte)word, (byte)(word >> 8));
            var page = image.AsSpan(offset, Math.Min(PageSize, image.Length - offset)).ToArray();
            Command(port, [0x64, (byte)(page.Length >> 8), (byte)page.Length, (byte)'F', .. page]);
        }
        Command(port, 0x51);
    }

    /// <summary>
    /// Sends one STK500v1 command with its end byte and expects INSYNC, OK.
    /// </summary>
    private static void Command(SerialPort port, params byte[] command)
    {
        port.Write([.. command, 0x20], 0, command.Length + 1);
        if (port.ReadByte() != 0x14 || port.ReadByte() != 0x10)
            throw new IOException("Der Bootloader hat den Befehl 0x" + command[0].ToString("X2", CultureInfo.InvariantCulture) + " abgelehnt.");
    }

    private void Fail(string what, Exception ex)
    {
        DebugLogger.Log($"{what}: {ex.Message}");
        LastError = ex.Message;
        SetState(FirmwareUpdateState.Failed);
    }

    private void SetState(FirmwareUpdateState state)
    {
        State = state;
        StateChanged?.Invoke();
    }
}
