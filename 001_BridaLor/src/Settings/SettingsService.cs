using System.IO;
using System.Text.Json;
using BridaLor.Services;

namespace BridaLor.Settings;

/// <summary>
/// Loads and saves ApplicationSettings as JSON, by default at %LocalAppData%\BridaLor\settings.json.
/// Every instance for the same file hands out the one shared settings object, so a page that saves
/// never writes another page's stale copy back. A missing or damaged file gives the defaults.
/// </summary>
public sealed class SettingsService
{
    private static readonly Dictionary<string, ApplicationSettings> Shared = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object Sync = new();
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static string DefaultPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BridaLor", "settings.json");

    private readonly string _path;

    public SettingsService(string? path = null)
    {
        _path = Path.GetFullPath(path ?? DefaultPath);
    }

    public ApplicationSettings Load()
    {
        lock (Sync)
        {
            if (!Shared.TryGetValue(_path, out var settings))
            {
                settings = Read() ?? new ApplicationSettings();
                settings.Wind ??= new WindSettings();
                Shared[_path] = settings;
            }
            return settings;
        }
    }

    public void Save(ApplicationSettings settings)
    {
        lock (Sync)
        {
            Shared[_path] = settings;
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var temporary = _path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(settings, JsonOptions));
            File.Move(temporary, _path, overwrite: true);
        }
    }

    public WindSettings LoadWind() => Load().Wind;

    public void SaveWind(WindSettings wind)
    {
        var settings = Load();
        settings.Wind = wind;
        Save(settings);
    }

    private ApplicationSettings? Read()
    {
        try
        {
            return File.Exists(_path) ? JsonSerializer.Deserialize<ApplicationSettings>(File.ReadAllText(_path)) : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            DebugLogger.Log($"Settings file {_path} could not be read, using defaults: {ex.Message}");
            return null;
        }
    }
}
