using BridaLor.Models;
using BridaLor.Rumble;
using BridaLor.Services;
using BridaLor.Settings;
using BridaLor.Telemetry;
using BridaLor.Tests.Support;
using BridaLor.Wind;
using Xunit;

namespace BridaLor.Tests.Devices;

/// <summary>
/// What the Wind and Rumble pages write into the controllers' settings: it drives the devices and
/// comes back after a restart. Shares DeviceTests' collection, as both set the per-process
/// settings path and port list.
/// </summary>
[Collection("Devices")]
public sealed class DevicePageSettingsTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), $"bridalor-pages-{Guid.NewGuid():N}");

    public DevicePageSettingsTests()
    {
        SettingsService.DefaultPath = Path.Combine(_folder, "settings.json");
    }

    /// <summary>
    /// The settings file as a restarted program reads it: a copy, since every service for the same
    /// path hands out the one object already loaded.
    /// </summary>
    private string Restart(string name)
    {
        var copy = Path.Combine(_folder, name);
        File.Copy(SettingsService.DefaultPath, copy);
        return SettingsService.DefaultPath = copy;
    }

    [Fact]
    public void WindSettingsComeBackAfterARestart()
    {
        using (var wind = new WindController())
        {
            wind.SetMode(WindMode.Static);
            wind.SetSpeedBasedMode(SpeedBasedWindMode.ManualCurve);
            wind.Settings.ManualCurvePoints = [new(0, 10), new(180, 90)];
            wind.Settings.StaticToggleBinding = new InputBinding { Type = InputBindingType.JoystickButton, DeviceName = "Wheel", ButtonNumber = 4 };
            wind.SetStaticPower(70);
            wind.SetStaticWindEnabled(true);
        }

        Restart("restarted.json");
        using var restarted = new WindController();
        var settings = restarted.Settings;
        Assert.Equal((WindMode.Static, SpeedBasedWindMode.ManualCurve, 70, true),
            (settings.Mode, settings.SpeedBasedMode, settings.StaticPower, restarted.StaticWindEnabled));
        Assert.Equal([(0, 10), (180, 90)], settings.ManualCurvePoints.Select(point => (point.SpeedKmh, point.PowerPercent)));
        Assert.Equal("Wheel #5", settings.StaticToggleBinding.DisplayName);
    }

    [Fact]
    public async Task RumbleEffectSettingsDecideWhatTheKitGetsAndAreSaved()
    {
        using var kit = new PseudoTerminalDevice("IDENTITY=RUMBLE,Calnevo Rumble,2.0.0,R1,R-9,2");
        DeviceManager.PortNames = () => [kit.PortName];
        await using var rumble = new RumbleController();
        Assert.True(await rumble.RefreshDeviceAsync([]));
        var jump = rumble.EffectSettings[RumbleEffectType.Jump];
        var frame = new UnifiedTelemetryData { IsConnected = true, IsOnTrack = true, VerticalAcceleration = -9 };

        // A jump is the only effect this frame sets off; switched off, the kit gets nothing.
        jump.Enabled = false;
        rumble.UpdateTelemetry(frame);
        await rumble.StartAsync();
        Assert.Equal(["SET_RUMBLE=0,0", "SET_RUMBLE=0,0"], new[] { kit.NextLine(), kit.NextLine() });

        // On at half its 80 % and aimed at the brake instead of both motors, only the brake runs.
        jump.Enabled = true;
        jump.StrengthPercent = 50;
        jump.Target = RumbleMotorTarget.Brake;
        rumble.UpdateTelemetry(frame);
        Assert.Equal("SET_RUMBLE=40,0", kit.NextLine());

        rumble.SaveSettings();
        var saved = new SettingsService(Restart("restarted.json")).Load().RumbleEffects[RumbleEffectType.Jump];
        Assert.Equal((true, 50, RumbleMotorTarget.Brake), (saved.Enabled, saved.StrengthPercent, saved.Target));
    }

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }
}
