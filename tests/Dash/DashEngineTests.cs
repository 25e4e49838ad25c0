using BridaLor.Dash;
using BridaLor.Models;
using BridaLor.Settings;
using Xunit;

namespace BridaLor.Tests.Dash;

public class DashEngineTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("dash-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private DashEngine NewEngine(string file = "settings.json") => new(new SettingsService(Path.Combine(_folder, file)));

    [Fact]
    public void SavedDashboardComesBackWithItsWidgets()
    {
        var engine = NewEngine();
        engine.AddDashboard();
        engine.AddPage();
        var chat = engine.AddWidget(DashWidgetKind.Chat);
        chat.X = 123;
        chat.ChatMaxMessages = 3;
        chat.ClockDateFormat = DashClockDateFormat.YearMonthDay;
        engine.SaveSettings();

        // Another file with the same bytes is read from disk, not from the shared settings object.
        File.Copy(Path.Combine(_folder, "settings.json"), Path.Combine(_folder, "copy.json"));
        var loaded = NewEngine("copy.json");

        Assert.Equal(2, loaded.Settings.Dashboards.Count);
        Assert.Equal(1, loaded.Settings.ActiveDashboardIndex);
        Assert.Equal(1, loaded.Settings.ActivePageIndex);
        var widget = Assert.Single(loaded.ActivePage.Widgets);
        Assert.Equal((DashWidgetKind.Chat, 123.0, 3, DashClockDateFormat.YearMonthDay),
            (widget.Kind, widget.X, widget.ChatMaxMessages, widget.ClockDateFormat));
        Assert.Equal(4, loaded.Settings.Dashboards[0].Pages[0].Widgets.Count);
    }

    [Fact]
    public void HotkeyPressSwitchesToTheNextPageAndWrapsAround()
    {
        var engine = NewEngine();
        engine.AddPage();
        engine.SelectPage(0);
        engine.SetBinding(DashHotkeyAction.NextPage, new InputBinding { Type = InputBindingType.KeyboardKey, KeyboardKey = "F5" });
        var press = new InputBinding { Type = InputBindingType.KeyboardKey, KeyboardKey = "f5" };

        engine.HandleInput(press);
        Assert.Equal(1, engine.Settings.ActivePageIndex);
        engine.HandleInput(press);
        Assert.Equal(0, engine.Settings.ActivePageIndex);

        // While a binding is captured, and for a key nothing is bound to, no page changes.
        engine.SuspendHotkeys();
        engine.HandleInput(press);
        engine.ResumeHotkeys();
        engine.HandleInput(new InputBinding { Type = InputBindingType.KeyboardKey, KeyboardKey = "F6" });
        Assert.Equal(0, engine.Settings.ActivePageIndex);
    }
}
