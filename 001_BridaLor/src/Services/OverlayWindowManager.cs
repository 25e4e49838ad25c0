using System.IO;
using System.Text.Json;
using System.Windows;
using BridaLor.Vision.Driver;
using BridaLor.Vision.Overlay;

namespace BridaLor.Services;

/// <summary>
/// The hub's extra Vision windows: the saved-laps window, which lists the laps that the driver
/// widgets recorded, one file a session, in LapFolder.
/// </summary>
public sealed class OverlayWindowManager
{
    private static readonly OverlayWindowManager Instance = new();
    private DriverLapHistoryWindow? _lapHistory;

    public static string LapFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calnevo", "Laps");

    public static OverlayWindowManager Get() => Instance;

    public void OpenLapHistory()
    {
        if (_lapHistory is { IsLoaded: true })
        {
            _lapHistory.Activate();
            return;
        }

        _lapHistory = new DriverLapHistoryWindow(LapFolder) { Owner = Application.Current?.MainWindow };
        _lapHistory.Closed += (_, _) => _lapHistory = null;
        _lapHistory.Show();
    }

    /// <summary>Writes a session's laps as {TrackName, Laps}, the shape the saved-laps window reads.</summary>
    public static void SaveLaps(string session, string trackName, DriverLap[] laps)
    {
        try
        {
            Directory.CreateDirectory(LapFolder);
            var name = string.Concat(session.Select(c => char.IsLetterOrDigit(c) ? c : '_'));
            File.WriteAllText(Path.Combine(LapFolder, name + ".json"), JsonSerializer.Serialize(new { TrackName = trackName, Laps = laps }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DebugLogger.Log($"[Vision] Laps not saved: {ex.Message}");
        }
    }
}
