/*
 * Saves one widget's switch, design and header fields through SettingsService, reloads a copy of
 * the file with a fresh service, and checks that those values come back for that widget while
 * another widget keeps the shared theme.
 */
using BridaLor.Settings;
using BridaLor.Vision;
using Xunit;

namespace BridaLor.Tests.Vision;

/// <summary>
/// What the Vision page writes: the selected widget's switch and design go into
/// ApplicationSettings.Vision, are saved, and come back as the theme the overlays are drawn with.
/// </summary>
public sealed class VisionPageSettingsTests : IDisposable
{
    /// <summary>
    /// A GUID per instance keeps each test's files apart.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), $"bridalor-vision-{Guid.NewGuid():N}");

    [Fact]
    public void AWidgetTurnedOffAndItsDesignComeBackAfterARestartForThatWidgetOnly()
    {
        var path = Path.Combine(_folder, "settings.json");
        var service = new SettingsService(path);
        var settings = service.Load();
        // ??= stores a new section on settings when Load gave none, so Save writes it.
        var vision = settings.Vision ??= new VisionSettings();
        var relative = vision.GetWidget(VisionWidgetKind.Relative);
        relative.IsEnabled = false;
        relative.FontScale = 1.5;
        relative.StyleOpacity = 0.5;
        relative.HeaderInfoFields = VisionInfoFields.Clock | VisionInfoFields.LapCount;
        service.Save(settings);

        var restartedPath = Path.Combine(_folder, "restarted.json");
        // Loading a copy through a new service shows that the values come from disk.
        File.Copy(path, restartedPath);
        var restarted = new SettingsService(restartedPath).Load().Vision!;
        var theme = restarted.GetThemeForWidget(VisionWidgetKind.Relative);
        Assert.False(restarted.GetWidget(VisionWidgetKind.Relative).IsEnabled);
        Assert.Equal((1.5, 0.5), (theme.FontScale, theme.Opacity));
        Assert.Equal(VisionInfoFields.Clock | VisionInfoFields.LapCount, restarted.GetWidget(VisionWidgetKind.Relative).HeaderInfoFields);
        // Standings was left untouched, so it must still follow the shared Theme.
        Assert.Equal(restarted.Theme.FontScale, restarted.GetThemeForWidget(VisionWidgetKind.Standings).FontScale);
    }

    public void Dispose()
    {
        // The recursive delete removes both JSON files.
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }
}
