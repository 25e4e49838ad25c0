/*
 * Publishes a firmware package on the test server and checks two things. The service offers the
 * package only when the SHA-256 of its hex text matches the published hash, and the hex parser
 * checks each record's checksum and needs an end record.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using BridaLor.Models;
using BridaLor.Services;
using BridaLor.Tests.Support;
using Xunit;

namespace BridaLor.Tests.Updates;

public class FirmwareUpdateServiceTests : IClassFixture<StandInServerProcess>
{
    private const string Hex = ":0400000001020304F2\n:00000001FF\n";
    private readonly StandInServerProcess _server;

    public FirmwareUpdateServiceTests(StandInServerProcess server) => _server = server;

    private async Task PublishAsync(string sha256)
    {
        using var http = new HttpClient();
        var package = new { schemaVersion = 1, product = "Calnevo Wind", device = "WIND", version = "2.1.0", baudRate = 115200, firmwareSha256 = sha256, firmwareHex = Hex };
        (await http.PutAsync(new Uri(_server.BaseAddress, "updates/firmware/wind.json"), JsonContent.Create(package))).EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task PackageIsOfferedOnlyWhenItsHexMatchesItsSha256()
    {
        var service = new FirmwareUpdateService(new Uri(_server.BaseAddress, "updates/"));
        var device = new DeviceInfo { Device = "WIND", Firmware = "2.0.9", PortName = "COM7" };

        // The hash is taken over the UTF-8 hex text and written as upper-case hex; device firmware
        // 2.0.9 is older than the package's 2.1.0.
        await PublishAsync(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Hex))));
        await service.CheckAsync(device);
        Assert.Equal(FirmwareUpdateState.UpdateAvailable, service.State);

        // Hashing the text with a second end record appended gives a mismatch, leaving the service
        // failed with no package to launch.
        await PublishAsync(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Hex + ":00000001FF\n"))));
        await service.CheckAsync(device);
        Assert.Equal(FirmwareUpdateState.Failed, service.State);
        Assert.Null(service.AvailablePackage);
        Assert.Throws<InvalidOperationException>(() => service.LaunchUpdate(device, allowNoUpdateFile: false));
    }

    [Fact]
    public void HexWithBadChecksumOrNoEndRecordIsRefused()
    {
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, FirmwareUpdateService.ParseHex(Hex));
        // The checksum is the two's complement of the record's byte sum: 04+01+02+03+04 is 0x0E,
        // giving F2, so F3 is refused.
        Assert.Throws<InvalidDataException>(() => FirmwareUpdateService.ParseHex(":0400000001020304F3\n:00000001FF\n"));
        Assert.Throws<InvalidDataException>(() => FirmwareUpdateService.ParseHex(":0400000001020304F2\n"));
    }
}
