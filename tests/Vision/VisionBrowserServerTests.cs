/*
 * Starts the overlay browser server under a fixed 32-character key. Only that key's URL serves the
 * page, its assets and the state, and the state endpoint answers conditional requests by ETag.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using BridaLor.Vision.Browser;
using Xunit;

namespace BridaLor.Tests.Vision;

public class VisionBrowserServerTests
{
    private const string Key = "0123456789abcdef0123456789abcdef";

    [Fact]
    public async Task ServesThePageAndTheLiveStateUnderItsKeyOnly()
    {
        using var server = new VisionBrowserServer(Key);
        using var http = new HttpClient();

        var page = await http.GetStringAsync(server.Url);
        Assert.Contains("shared.js", page);
        foreach (var asset in new[] { "shared.js", "shared.css" })
            Assert.Equal(HttpStatusCode.OK, (await http.GetAsync(server.Url + asset)).StatusCode);
        // The same URL with another key of the same length answers 404 for both page and state.
        var otherKey = server.Url.Replace(Key, "fedcba9876543210fedcba9876543210");
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(otherKey)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(otherKey + "api/state")).StatusCode);

        // Before the first publish a browser that takes gzip still gets the empty state.
        using var browser = new HttpClient(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip });
        Assert.Contains("\"enabled\":false", await browser.GetStringAsync(server.Url + "api/state"));

        server.Publish(Encoding.UTF8.GetBytes("{\"enabled\":true,\"widgets\":[{\"id\":\"Standings\"}]}"));
        var first = await http.GetAsync(server.Url + "api/state");
        Assert.Contains("Standings", await first.Content.ReadAsStringAsync());
        var etag = first.Headers.ETag!;

        var again = new HttpRequestMessage(HttpMethod.Get, server.Url + "api/state");
        again.Headers.IfNoneMatch.Add(etag);
        var unchanged = await http.SendAsync(again);
        Assert.Equal(HttpStatusCode.NotModified, unchanged.StatusCode);
        // A matching If-None-Match gets 304 with the same ETag, and the fetches so far mark the
        // server as having a viewer.
        Assert.Equal(etag, unchanged.Headers.ETag);
        Assert.True(server.HasViewer);

        server.Publish(Encoding.UTF8.GetBytes("{\"enabled\":true,\"widgets\":[{\"id\":\"Relative\"}]}"));
        var changed = new HttpRequestMessage(HttpMethod.Get, server.Url + "api/state");
        changed.Headers.IfNoneMatch.Add(etag);
        var next = await http.SendAsync(changed);
        Assert.Equal(HttpStatusCode.OK, next.StatusCode);
        Assert.Contains("Relative", await next.Content.ReadAsStringAsync());
        // After a new publish the old ETag no longer matches, so the full new state comes back
        // under a new ETag.
        Assert.NotEqual(etag, next.Headers.ETag);
    }
}
