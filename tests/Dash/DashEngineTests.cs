/*
 * Tests DashEngine, which merges session info and telemetry frames into a snapshot in dash units,
 * keeps dashboards, pages and widgets in a settings file, and switches pages on hotkeys. It also
 * tests DashVoCoreDevice, which writes frames to a screen. Each test gets a fresh temporary folder
 * for its settings files, removed in Dispose, and NewEngine builds an engine on a file in that
 * folder.
 */
using BridaLor.Dash;
using BridaLor.Models;
using BridaLor.Services;
using BridaLor.Settings;
using BridaLor.Vision.Telemetry;
using Xunit;

namespace BridaLor.Tests.Dash;

public class DashEngineTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance per test, so every test gets its own folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("dash-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private DashEngine NewEngine(string file = "settings.json") => new(new SettingsService(Path.Combine(_folder, file)), new GlobalInputService());

    [Fact]
    public void SnapshotCarriesTheFrameAndSessionValuesInDashUnits()
    {
        var engine = NewEngine();
        engine.UpdateSession(VisionSessionSnapshot.Empty with
        {
            SessionType = "Race", TrackName = "spa", ShiftRpm = 7200, InGameStart = new DateTime(2026, 5, 1, 14, 0, 0), EarthRotationSpeedup = 2
        });
        engine.UpdateTelemetry(VisionTelemetryFrame.Disconnected with
        {
            IsConnected = true, Gear = -1, EngineRpm = 6500, SpeedMetersPerSecond = 50, FuelLevel = 42.5f, FuelLevelPercent = 0.85f,
            CurrentLapTime = 61.25f, LapBestLapTime = 120.5f, DeltaToSessionBest = -0.4f, DeltaToSessionBestOk = true,
            SessionFlags = 0x10, PlayerCarIdx = 2, OverallPosition = [0, 1, 4], SessionTime = 90
        });

        var s = engine.Snapshot;
        // 50 m/s times 3.6 gives 180 km/h, and a fuel fraction of 0.85 becomes 85 percent.
        Assert.Equal((true, -1, 6500.0, 180.0, 42.5, 85.0), (s.IsConnected, s.Gear, s.Rpm, Math.Round(s.SpeedKmh, 3), s.FuelLiters, Math.Round(s.FuelPercent, 3)));
        // Position is read from OverallPosition at the player's car index 2, which holds 4.
        Assert.Equal((61.25, 120.5, -0.4, 0x10, 4), (s.CurrentLapSeconds, s.BestLapSeconds, Math.Round(s.DeltaSeconds, 3), s.SessionFlags, s.Position));
        // In-game time runs EarthRotationSpeedup times faster: 90 seconds of session time at a
        // speedup of 2 adds 180 seconds, or 3 minutes, to the start.
        Assert.Equal(("Race", "spa", 7200.0, new DateTime(2026, 5, 1, 14, 3, 0)), (s.SessionType, s.TrackName, s.ShiftRpm, s.InGameDateTime));

        // A delta the simulator marks as not valid shows as zero; a player outside the position array has none.
        engine.UpdateTelemetry(VisionTelemetryFrame.Disconnected with { DeltaToSessionBest = -0.4f, PlayerCarIdx = 9, OverallPosition = [1] });
        Assert.Equal((0.0, 0, false), (engine.Snapshot.DeltaSeconds, engine.Snapshot.Position, engine.Snapshot.IsConnected));
    }

    [Fact]
    public void SavedDashboardComesBackWithItsWidgets()
    {
        var engine = NewEngine();
        // The new dashboard becomes active at index 1 and the new page becomes active at index 1,
        // so the widget lands there.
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
        // The dashboard that existed before AddDashboard keeps its four widgets through the round
        // trip.
        Assert.Equal(4, loaded.Settings.Dashboards[0].Pages[0].Widgets.Count);
    }

    [Fact]
    public void HotkeyPressSwitchesToTheNextPageAndWrapsAround()
    {
        var engine = NewEngine();
        engine.AddPage();
        engine.SelectPage(0);
        engine.SetBinding(DashHotkeyAction.NextPage, new InputBinding { Type = InputBindingType.KeyboardKey, KeyboardKey = "F5" });
        // The pressed key is lowercase while the binding is uppercase, so a match here shows the
        // comparison ignores case.
        var press = new InputBinding { Type = InputBindingType.KeyboardKey, KeyboardKey = "f5" };

        engine.HandleInput(press);
        // With two pages, NextPage goes from 0 to 1 and then wraps back to 0.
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

    [Fact]
    public void VoCoreFrameIsTheDrawHeaderAndRgb565PixelsMirroredForTheBillboardLayout()
    {
        var screen = Path.Combine(_folder, "screen");
        // The screen path is a plain empty file, so both frames end up in it and can be read back.
        File.WriteAllBytes(screen, []);
        // Two BGRA pixels: pure red, then pure blue.
        byte[] bgra = [0, 0, 255, 255, 255, 0, 0, 255];
        using (var device = DashVoCoreDevice.Open(screen)!)
        {
            Assert.True(device.SendFrame(bgra, 2, 1, DashVoCoreLayout.StandardWidescreen));
            Assert.True(device.SendFrame(bgra, 2, 1, DashVoCoreLayout.BillboardMirror));
        }

        byte[] header = [0x00, 0x2C, 4, 0, 0, 0];
        // Each frame is the same six-byte header followed by two little-endian RGB565 pixels: red
        // 0xF800 written as 00 F8 and blue 0x001F as 1F 00. The billboard layout writes them
        // mirrored, blue before red.
        Assert.Equal([.. header, 0x00, 0xF8, 0x1F, 0x00, .. header, 0x1F, 0x00, 0x00, 0xF8], File.ReadAllBytes(screen));
        // A path that is no screen is reported as not opened, as DashEngine expects.
        Assert.Null(DashVoCoreDevice.Open(Path.Combine(_folder, "missing")));
    }
}
