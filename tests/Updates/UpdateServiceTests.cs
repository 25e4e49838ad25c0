/*
 * Publishes manifests and an installer on the test server and checks the update service's version
 * comparison and its refusal of an installer whose SHA-256 differs from the manifest.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using BridaLor.Services;
using BridaLor.Tests.Support;
using Xunit;

namespace BridaLor.Tests.Updates;

public class UpdateServiceTests : IClassFixture<StandInServerProcess>
{
    private readonly StandInServerProcess _server;
    private readonly HttpClient _publisher = new();

    public UpdateServiceTests(StandInServerProcess server) => _server = server;

    private Uri Updates => new(_server.BaseAddress, "updates/");

    private async Task PublishAsync(object manifest) =>
        (await _publisher.PutAsync(new Uri(Updates, "manifest.json"), JsonContent.Create(manifest))).EnsureSuccessStatusCode();

    [Fact]
    public async Task NewerManifestOffersTheUpdateAndTheSameVersionIsUpToDate()
    {
        var service = new UpdateService(Updates, "1.2.0");
        // 1.10.0-beta counts as newer than 1.2.0 because 10 exceeds 2 as a number, though as text
        // it would sort first; the suffix stays in the offered version.
        await PublishAsync(new { version = "1.10.0-beta", releaseNotes = "Neu", patchNotes = new[] { new { version = "1.10.0", changes = new[] { "A" } } } });
        await service.CheckForUpdatesAsync();
        Assert.Equal(UpdateState.UpdateAvailable, service.State);
        Assert.Equal("1.10.0-beta", service.AvailableUpdate!.Version);

        // The same version is up to date, and a manifest without patch notes still gives an empty
        // list.
        await PublishAsync(new { version = "1.2.0" });
        await service.CheckForUpdatesAsync();
        Assert.Equal(UpdateState.UpToDate, service.State);
        Assert.Null(service.AvailableUpdate);
        Assert.Empty(service.LatestManifest!.PatchNotes);
    }

    [Fact]
    public async Task InstallerWithWrongHashFailsAndIsNotStarted()
    {
        var installer = "not the published installer"u8.ToArray();
        (await _publisher.PutAsync(new Uri(Updates, "Setup-2.0.0.exe"), new ByteArrayContent(installer))).EnsureSuccessStatusCode();
        // The manifest's hash is of other bytes than the uploaded installer, so the download fails
        // and no installer file is left in the temp folder.
        await PublishAsync(new { version = "2.0.0", installerUrl = "Setup-2.0.0.exe", sha256 = Convert.ToHexString(SHA256.HashData("other"u8.ToArray())) });
        var service = new UpdateService(Updates, "1.0.0");
        await service.CheckForUpdatesAsync();

        await service.DownloadAndInstallAsync();

        Assert.Equal(UpdateState.Failed, service.State);
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "BridaLor-Setup-2.0.0.exe")));
    }
}
