using BridaLor.Services;
using BridaLor.Settings;
using BridaLor.Telemetry;
using BridaLor.Tests.Support;
using BridaLor.Wind;
using Xunit;

namespace BridaLor.Tests.Devices;

/// <summary>
/// Runs the real DeviceService, DeviceManager and controllers against pseudo-terminals that the
/// test plays as WIND, HYDRO and the rumble kit. DeviceManager.PortNames and the settings path are
/// set per process, so these tests stay in one class and run one after another.
/// </summary>
public sealed class DeviceTests : IDisposable
{
    private readonly List<PseudoTerminalDevice> _devices = new();
    private readonly DeviceService _service;

    public DeviceTests()
    {
        SettingsService.DefaultPath = Path.Combine(Path.GetTempPath(), $"bridalor-devices-{Guid.NewGuid():N}", "settings.json");
        _service = new DeviceService();
    }

    private PseudoTerminalDevice Plug(string identity)
    {
        var device = new PseudoTerminalDevice(identity);
        _devices.Add(device);
        DeviceManager.PortNames = () => _devices.Select(d => d.PortName).ToArray();
        return device;
    }

    private static string NextLineOtherThan(PseudoTerminalDevice device, string line)
    {
        for (var next = device.NextLine(); ; next = device.NextLine())
            if (next != line) return next;
    }

    [Fact]
    public async Task ScanFindsTheDevicesAndTheRumbleKitOnlyOnAPortNoOneHolds()
    {
        var wind = Plug("IDENTITY=WIND,Calnevo Wind,1.4.0,B2,W-17");
        var hydro = Plug("IDENTITY=HYDRO,Calnevo Hydro,1.1.0,A1,H-3");
        var rumble = Plug("IDENTITY=RUMBLE,Calnevo Rumble,2.0.0,R1,R-9,2");
        Plug("NOT A DEVICE");
        var changes = 0;
        _service.DevicesChanged += () => changes++;

        Assert.True(await _service.RefreshDevicesAsync());

        Assert.Equal(("WIND", "Calnevo Wind", "1.4.0", "W-17", wind.PortName),
            (_service.GetWindDevice()!.Info.Device, _service.GetWindDevice()!.Info.Model, _service.GetWindDevice()!.Info.Firmware,
             _service.GetWindDevice()!.Info.SerialNumber, _service.GetWindDevice()!.Info.PortName));
        Assert.Equal(hydro.PortName, _service.GetHydroDevice()!.Info.PortName);
        Assert.Same(_service.GetHydroDevice(), _service.Hydro.Device);
        Assert.Equal((rumble.PortName, 2), (_service.Rumble.Device!.PortName, _service.Rumble.Device.MotorCount));
        Assert.Equal(2, _service.GetDevicesSnapshot().Count);
        Assert.Equal(1, changes);
        // The scan asked each port once; the rumble kit was looked for only where no device sits.
        Assert.Equal((1, 1, 2), (wind.IdentifyCount, hydro.IdentifyCount, rumble.IdentifyCount));

        // A rescan leaves held ports and the rumble kit's protected port alone.
        _service.AllowImmediateRescan();
        Assert.False(await _service.RefreshDevicesAsync());
        Assert.Equal((1, 1, 2), (wind.IdentifyCount, hydro.IdentifyCount, rumble.IdentifyCount));
        Assert.Equal(1, changes);
    }

    [Fact]
    public async Task WindFollowsTheSpeedCurveWithClampsSmoothingAndHeartbeat()
    {
        var wind = Plug("IDENTITY=WIND,Calnevo Wind,1.4.0,B2,W-17");
        await _service.RefreshDevicesAsync();
        var settings = _service.Wind.Settings;
        settings.Mode = WindMode.SpeedBased;
        settings.SpeedBasedMode = SpeedBasedWindMode.ManualCurve;
        settings.ManualCurvePoints = [new(200, 80), new(0, 0), new(100, 40)];
        settings.SmoothingPercent = 0;
        settings.LeftFanMaximumPower = 50;
        settings.SpeedBasedMaximumPower = 100;
        _service.Wind.UpdateTelemetry(new UnifiedTelemetryData { IsConnected = true, SpeedKmh = 150 });
        await _service.Wind.StartAsync();

        // 150 km/h lies halfway between 40 % and 80 %; the left fan is limited to half.
        Assert.Equal("SET_WIND=30,60", NextLineOtherThan(wind, "SET_WIND=0,0"));
        var sent = DateTime.UtcNow;
        Assert.Equal("SET_WIND=30,60", wind.NextLine(1000));
        Assert.InRange((DateTime.UtcNow - sent).TotalMilliseconds, 150, 450);

        // Beyond the curve's last point the power stays at it, then at the speed-based maximum.
        settings.SpeedBasedMaximumPower = 70;
        _service.Wind.UpdateTelemetry(new UnifiedTelemetryData { IsConnected = true, SpeedKmh = 400 });
        Assert.Equal("SET_WIND=35,70", NextLineOtherThan(wind, "SET_WIND=30,60"));

        // Standing still with the ignition on, smoothing steps down to the ignition floor.
        settings.SmoothingPercent = 50;
        settings.IgnitionEnabled = true;
        settings.IgnitionPower = 20;
        _service.Wind.UpdateTelemetry(new UnifiedTelemetryData { IsConnected = true, SpeedKmh = 0 });
        var steps = new List<string>();
        for (var line = NextLineOtherThan(wind, "SET_WIND=35,70"); line != "SET_WIND=10,20"; line = wind.NextLine()) steps.Add(line);
        Assert.Equal("SET_WIND=22,45", steps[0]);
        Assert.True(steps.Count >= 3);

        await _service.Wind.StopAsync();
        Assert.Equal("SET_WIND=0,0", NextLineOtherThan(wind, "SET_WIND=10,20"));
    }

    [Fact]
    public async Task HydroPumpsWhileHeldDuringAFlushAndStops()
    {
        var hydro = Plug("IDENTITY=HYDRO,Calnevo Hydro,1.1.0,A1,H-3");
        await _service.RefreshDevicesAsync();
        var pump = _service.Hydro;
        Assert.True(pump.IsConnected);

        pump.SetPumpPower(140);
        Assert.Equal(("SET_PUMP=0", 100), (hydro.NextLine(), pump.PumpPower));
        pump.SetPumpPower(60);
        pump.SetTestButtonPressed(true);
        pump.SetTestButtonPressed(false);
        Assert.Equal(["SET_PUMP=0", "SET_PUMP=60", "SET_PUMP=0"], new[] { hydro.NextLine(), hydro.NextLine(), hydro.NextLine() });

        pump.StartFlush();
        Assert.True(pump.IsFlushActive);
        pump.SetTestButtonPressed(false);
        Assert.Equal(["SET_PUMP=100", "SET_PUMP=100"], new[] { hydro.NextLine(), hydro.NextLine() });
        pump.StopPump();
        Assert.Equal("SET_PUMP=0", hydro.NextLine());
        Assert.False(pump.IsFlushActive);
        Assert.Equal(60, new SettingsService().Load().HydroPumpPower);
    }

    [Fact]
    public async Task AnUnpluggedDeviceIsDroppedAndItsControllerLetGo()
    {
        var wind = Plug("IDENTITY=WIND,Calnevo Wind,1.4.0,B2,W-17");
        await _service.RefreshDevicesAsync();
        var device = _service.GetWindDevice()!;

        wind.Dispose();
        _devices.Remove(wind);
        Assert.True(await _service.RefreshDevicesAsync());
        Assert.Null(_service.GetWindDevice());
        Assert.False(device.IsConnected);
        Assert.False(_service.Wind.IsDeviceConnected);
    }

    public void Dispose()
    {
        _service.DisposeAsync().AsTask().GetAwaiter().GetResult();
        foreach (var device in _devices) device.Dispose();
    }
}
