/*
 * Covers three broadcast-page helpers. The first saves workspace files with a backup that is used
 * when the main file is damaged. The second is a loopback HTTP server that serves the latest
 * rendered frame, and the third is the policy deciding which status texts reach the log. Each test
 * uses its own temporary directory or free port.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using DalraTor;
using Xunit;

namespace BridaLor.Tests.BroadcastPage;

public class BroadcastPageTests
{
    [Fact]
    public void WorkspaceIsSavedLoadedAndTakenFromTheBackupWhenTheFileIsDamaged()
    {
        var dir = Path.Combine(Path.GetTempPath(), "calnevo-ws-" + Guid.NewGuid().ToString("N"));
        var path = Path.Combine(dir, "workspace.json");
        var options = new JsonSerializerOptions { WriteIndented = true };
        try
        {
            var state = new WorkspaceState { ProjectName = "Lauf 1" };
            state.Scenes.Add(new BroadcastScene { Name = "Rennen" });
            WorkspacePersistence.Save(path, state, options);
            state.ProjectName = "Lauf 2";
            // The second save keeps the first one as backup, which is what recovery returns once
            // the main file is damaged.
            WorkspacePersistence.Save(path, state, options);

            // The workspace loads a file only when it holds at least one scene.
            Assert.True(WorkspacePersistence.TryLoad(path, (WorkspaceState s) => s.Scenes.Count > 0, out var loaded));
            Assert.Equal("Lauf 2", loaded.ProjectName);
            Assert.Equal("Rennen", Assert.Single(loaded.Scenes).Name);

            File.WriteAllText(path, "{ damaged");
            Assert.True(WorkspacePersistence.TryLoad(path, (WorkspaceState s) => s.Scenes.Count > 0, out var recovered));
            Assert.Equal("Lauf 1", recovered.ProjectName);
            // No temporary files from the writes are left in the directory.
            Assert.Empty(Directory.GetFiles(dir, "*.tmp"));
        }
        finally
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task BrowserSourceServesTheLatestFrameOverLoopback()
    {
        byte[]? frame = null;
        using var server = new BroadcastBrowserSourceServer(() => frame);
        // A free port is found by binding port 0 and releasing it before the server starts.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        server.Start(port);
        using var http = new HttpClient();

        Assert.Equal($"http://127.0.0.1:{port}/", server.Url);
        Assert.Contains("frame.png", await http.GetStringAsync(server.Url));
        // Before any frame exists, the image request gets 503.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await http.GetAsync(server.Url + "frame.png")).StatusCode);

        frame = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];
        // The query string is ignored, and each request reads the frame delegate anew, so a
        // changed frame is served on the next request.
        var response = await http.GetAsync(server.Url + "frame.png?123");
        Assert.Equal("image/png", response.Content.Headers.ContentType!.MediaType);
        Assert.Equal(frame, await response.Content.ReadAsByteArrayAsync());
        frame = [0x89, 0x50, 0x4E, 0x47, 9];
        Assert.Equal(frame, await http.GetByteArrayAsync(server.Url + "frame.png"));
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(server.Url + "other")).StatusCode);
    }

    [Fact]
    public void AnIRacingStatusTheChatShowedStillReachesTheLogOnce()
    {
        var policy = new OperationalStatusLogPolicy();
        var now = new DateTime(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        Assert.True(policy.ShouldLog("Verbunden  mit\niRacing", now));
        Assert.True(policy.ShouldRecord("Verbunden mit iRacing", now));
        // The same status again is kept out of the log until the repeat interval has passed.
        Assert.False(policy.ShouldRecord("Verbunden mit iRacing", now.AddSeconds(29)));
        Assert.False(policy.ShouldLog("Verbunden mit iRacing", now.AddSeconds(29)));
        // At exactly 30 seconds the repeated status is recorded again.
        Assert.True(policy.ShouldRecord("Verbunden mit iRacing", now.AddSeconds(30)));
        // Text of only spaces is not recorded.
        Assert.False(policy.ShouldRecord("   ", now.AddMinutes(5)));
    }
}
