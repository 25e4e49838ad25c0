/*
 * Checks LocalizationService's static language switch, its change event and its fallback for
 * unknown keys; that every English module text keeps the placeholders of its German source; and
 * that SettingsService saves, shares and reloads settings and falls back to defaults for a damaged
 * file. Language is static state, so the first test unhooks its handler and sets German again
 * whatever happens.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using BridaLor.Services;
using BridaLor.Settings;
using BridaLor.Vision;
using Xunit;

namespace BridaLor.Tests.Hub;

public class LocalizationTests
{
    [Fact]
    public void HubTextFollowsTheLanguageAndKeepsItsPlaceholder()
    {
        var changes = 0;
        EventHandler count = (_, _) => changes++;
        LocalizationService.LanguageChanged += count;
        try
        {
            LocalizationService.CurrentLanguage = "de";
            Assert.Equal("3 Geräte verbunden", string.Format(LocalizationService.Get("MultipleDevicesConnected"), 3));
            LocalizationService.CurrentLanguage = "en";
            Assert.Equal("3 devices connected", string.Format(LocalizationService.Get("MultipleDevicesConnected"), 3));
            // An unknown key comes back as the key itself.
            Assert.Equal("UnknownKey", LocalizationService.Get("UnknownKey"));
            // Assigning the language already set raises nothing; the count of one also relies on
            // German being set at the start, as the finally block leaves it.
            LocalizationService.CurrentLanguage = "en";
            Assert.Equal(1, changes);
        }
        finally
        {
            LocalizationService.LanguageChanged -= count;
            LocalizationService.CurrentLanguage = "de";
        }
    }

    [Fact]
    public void ModuleEnglishTranslatesEachGermanTextWithTheSamePlaceholders()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "ModuleEnglish.json");
        var english = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))!;
        Assert.NotEmpty(english);
        foreach (var (german, translation) in english)
        {
            Assert.False(string.IsNullOrWhiteSpace(translation), german);
            // Takes only the index of each placeholder, so format suffixes such as {0:N1} are
            // ignored; sorting allows a translation to reorder placeholders but not to drop or add
            // one.
            var placeholders = (string text) => Regex.Matches(text, @"\{(\d+)[^}]*\}").Select(m => m.Groups[1].Value).Order().ToArray();
            Assert.Equal(placeholders(german), placeholders(translation));
        }
    }
}

public class SettingsServiceTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "bridalor-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    [Fact]
    public void SavedSettingsComeBackAndEveryServiceSharesOneObject()
    {
        var path = Path.Combine(_folder, "settings.json");
        var first = new SettingsService(path);
        var settings = first.Load();
        settings.MinimizeToTray = true;
        settings.Language = "en";
        settings.Vision = new VisionSettings();
        first.Save(settings);

        // Every SettingsService for the path hands back the same object, and LoadWind returns its
        // Wind, so a change made through one service is seen by all.
        Assert.Same(settings, new SettingsService(path).Load());
        Assert.Same(settings.Wind, new SettingsService(path).LoadWind());

        // Reading a copy under a new path has to read the file itself, which shows the values were
        // written to disk.
        var copy = Path.Combine(_folder, "copy.json");
        File.Copy(path, copy);
        var reloaded = new SettingsService(copy).Load();
        Assert.True(reloaded.MinimizeToTray);
        Assert.Equal("en", reloaded.Language);
        Assert.NotNull(reloaded.Vision);
    }

    [Fact]
    public void DamagedFileGivesDefaults()
    {
        Directory.CreateDirectory(_folder);
        var path = Path.Combine(_folder, "damaged.json");
        // Cut-off JSON: Load must not throw and gives defaults, with a non-null Wind section.
        File.WriteAllText(path, "{ \"MinimizeToTray\": tru");
        var settings = new SettingsService(path).Load();
        Assert.False(settings.MinimizeToTray);
        Assert.NotNull(settings.Wind);
    }
}
