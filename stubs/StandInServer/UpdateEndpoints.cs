// Stand-in for the update server under /updates/: manifest.json, the installers and the firmware
// packages (firmware/{device}.json). It holds in memory what a publisher PUTs and serves it back.
using System.Collections.Concurrent;

namespace StandInServer;

public static class UpdateEndpoints
{
    static readonly ConcurrentDictionary<string, (byte[] Content, string ContentType)> Files = new(StringComparer.OrdinalIgnoreCase);

    public static void Map(WebApplication app)
    {
        app.MapPut("/updates/{**path}", async (string path, HttpRequest request) =>
        {
            using var buffer = new MemoryStream();
            await request.Body.CopyToAsync(buffer);
            Files[path] = (buffer.ToArray(), request.ContentType ?? "application/octet-stream");
            return Results.NoContent();
        });
        app.MapGet("/updates/{**path}", (string path) =>
            Files.TryGetValue(path, out var file) ? Results.Bytes(file.Content, file.ContentType) : Results.NotFound());
    }
}
