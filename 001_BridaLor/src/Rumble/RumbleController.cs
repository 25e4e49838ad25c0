using BridaLor.Models;
using BridaLor.Services;
using BridaLor.Telemetry;

namespace BridaLor.Rumble;

/// <summary>
/// Finds the Rumble pedal kit (IDENTITY=RUMBLE,...) on a serial port that no other device claimed
/// and drives its brake and throttle motors from telemetry with SET_RUMBLE=B,T lines (percent;
/// README, "Serial line protocol"). Each RumbleEffectType gives a strength from the latest two
/// frames and drives its motor target; a motor runs at the strongest of its effects and fades
/// after a short pulse. Values are sent on change and resent at least every 250 ms.
/// </summary>
public sealed class RumbleController : IAsyncDisposable
{
    private const int UpdateIntervalMs = 20;
    private const int HeartbeatIntervalMs = 250;
    private const int RescanIntervalMs = 5000;
    private const double PulseFade = 0.85;

    private readonly object _stateLock = new();
    private ConnectedDevice? _device;
    private UnifiedTelemetryData _previous = UnifiedTelemetryData.Disconnected();
    private double _brakeTarget;
    private double _throttleTarget;
    private double _brakeOutput;
    private double _throttleOutput;
    private int _lastSentBrake = -1;
    private int _lastSentThrottle = -1;
    private long _lastSentTimestamp;
    private long _nextScanTimestamp;
    private CancellationTokenSource? _cancellationTokenSource;
    private Task? _updateTask;

    public RumbleDeviceInfo? Device { get; private set; }

    public Task StartAsync()
    {
        if (_updateTask is not null)
        {
            return Task.CompletedTask;
        }

        _cancellationTokenSource = new CancellationTokenSource();
        var token = _cancellationTokenSource.Token;
        _updateTask = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(UpdateIntervalMs));
            while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
            {
                UpdateOutput();
            }
        }, token);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Keeps a working kit; otherwise, at most every RescanIntervalMs, looks for one on the ports
    /// that are not claimed. True when the kit came or went.
    /// </summary>
    public async Task<bool> RefreshDeviceAsync(IEnumerable<string> claimedPorts)
    {
        var claimed = new HashSet<string>(claimedPorts ?? [], StringComparer.OrdinalIgnoreCase);
        lock (_stateLock)
        {
            if (_device?.IsConnected == true && !claimed.Contains(_device.Info.PortName))
            {
                return false;
            }
        }

        var changed = Disconnect();
        if (Environment.TickCount64 < _nextScanTimestamp)
        {
            return changed;
        }

        _nextScanTimestamp = Environment.TickCount64 + RescanIntervalMs;
        foreach (var portName in DeviceManager.PortNames().Where(name => !claimed.Contains(name)))
        {
            var identified = await Task.Run(() => DeviceManager.Identify(portName));
            if (identified is null)
            {
                continue;
            }

            var (info, extra, port) = identified.Value;
            if (info.Device != "RUMBLE")
            {
                DeviceManager.ClosePort(port);
                continue;
            }

            lock (_stateLock)
            {
                _device = new ConnectedDevice(info, port);
                _lastSentBrake = _lastSentThrottle = -1;
                Device = new RumbleDeviceInfo
                {
                    Info = info,
                    MotorCount = extra.Length > 0 && int.TryParse(extra[0], out var motors) ? motors : 2
                };
            }

            DebugLogger.Log($"Rumble kit found on {portName}.");
            return true;
        }

        return changed;
    }

    public void UpdateTelemetry(UnifiedTelemetryData data)
    {
        if (data is null)
        {
            return;
        }

        double brake = 0;
        double throttle = 0;
        lock (_stateLock)
        {
            if (data.IsConnected && data.IsOnTrack)
            {
                foreach (var effect in Enum.GetValues<RumbleEffectType>())
                {
                    var strength = Math.Clamp(GetStrength(effect, data, _previous), 0, 1);
                    var target = GetTarget(effect);
                    if (target != RumbleMotorTarget.Throttle) brake = Math.Max(brake, strength);
                    if (target != RumbleMotorTarget.Brake) throttle = Math.Max(throttle, strength);
                }
            }

            _brakeTarget = brake;
            _throttleTarget = throttle;
            _previous = data;
        }
    }

    private static double GetStrength(RumbleEffectType effect, UnifiedTelemetryData t, UnifiedTelemetryData p)
    {
        var speed = t.SpeedKmh / 3.6;
        var wheels = new[] { t.LeftFrontWheelSpeed, t.RightFrontWheelSpeed, t.LeftRearWheelSpeed, t.RightRearWheelSpeed };
        var shocks = new[] { t.LeftFrontShockVelocity, t.RightFrontShockVelocity, t.LeftRearShockVelocity, t.RightRearShockVelocity }.Select(Math.Abs).ToArray();
        var rumblePitch = Math.Max(Math.Max(t.LeftFrontRumblePitch, t.RightFrontRumblePitch), Math.Max(t.LeftRearRumblePitch, t.RightRearRumblePitch));
        var wheelSlip = speed > 2 ? Math.Abs(wheels.Max() - speed) / speed : 0;
        return effect switch
        {
            RumbleEffectType.EngineVibration => t.Rpm / 10000 * 0.25,
            RumbleEffectType.GearShift => t.Gear != p.Gear && t.Gear != 0 ? 0.8 : 0,
            RumbleEffectType.Abs => t.AbsActive ? 1 : 0,
            RumbleEffectType.WheelLock => t.Brake > 0.1 && speed > 3 && wheels.Min() < speed * 0.5 ? 1 : 0,
            RumbleEffectType.WheelSlip => t.Throttle > 0.1 && wheelSlip > 0.15 ? wheelSlip * 2 : 0,
            RumbleEffectType.RoadVibration => shocks.Average() * 0.5,
            RumbleEffectType.RoadImpact => shocks.Max() > 0.6 ? shocks.Max() : 0,
            RumbleEffectType.Acceleration => t.LongitudinalAcceleration / 20,
            RumbleEffectType.Deceleration => -t.LongitudinalAcceleration / 30,
            RumbleEffectType.LateralGForce => Math.Abs(t.LateralAcceleration) / 40,
            RumbleEffectType.Speed => t.SpeedKmh / 300 * 0.15,
            RumbleEffectType.Throttle => t.Throttle * 0.15,
            RumbleEffectType.Brake => t.Brake * 0.15,
            RumbleEffectType.TractionControl => t.Throttle > 0.5 && wheelSlip is > 0.05 and <= 0.15 ? 0.4 : 0,
            RumbleEffectType.TractionLoss => speed > 5 && Math.Abs(t.YawRate) > 0.5 ? Math.Abs(t.LateralVelocity) / 5 : 0,
            RumbleEffectType.WheelImpact => shocks.Any(shock => shock > 1.2) ? 1 : 0,
            RumbleEffectType.RumbleStrips => rumblePitch > 0 ? 0.7 : 0,
            RumbleEffectType.WheelVibration => rumblePitch / 200,
            RumbleEffectType.Jump => t.VerticalAcceleration < -5 ? 0.8 : 0,
            RumbleEffectType.GearGrinding => t.ShiftGrindRpm > 0 ? 1 : 0,
            RumbleEffectType.GearMissed => t.Gear == 0 && p.Gear != 0 && t.Throttle > 0.5 && speed > 5 ? 1 : 0,
            _ => 0
        };
    }

    private static RumbleMotorTarget GetTarget(RumbleEffectType effect) => effect switch
    {
        RumbleEffectType.Abs or RumbleEffectType.WheelLock or RumbleEffectType.Deceleration or RumbleEffectType.Brake
            => RumbleMotorTarget.Brake,
        RumbleEffectType.GearShift or RumbleEffectType.WheelSlip or RumbleEffectType.Acceleration or RumbleEffectType.Throttle or
        RumbleEffectType.TractionControl or RumbleEffectType.TractionLoss or RumbleEffectType.GearGrinding or RumbleEffectType.GearMissed
            => RumbleMotorTarget.Throttle,
        _ => RumbleMotorTarget.Both
    };

    private void UpdateOutput()
    {
        lock (_stateLock)
        {
            if (_device?.IsConnected != true)
            {
                return;
            }

            _brakeOutput = Math.Max(_brakeTarget, _brakeOutput * PulseFade);
            _throttleOutput = Math.Max(_throttleTarget, _throttleOutput * PulseFade);
            var brake = (int)Math.Round(_brakeOutput * 100);
            var throttle = (int)Math.Round(_throttleOutput * 100);
            var now = Environment.TickCount64;
            if (brake == _lastSentBrake && throttle == _lastSentThrottle && now - _lastSentTimestamp < HeartbeatIntervalMs)
            {
                return;
            }

            if (_device.SendCommand($"SET_RUMBLE={brake},{throttle}"))
            {
                _lastSentBrake = brake;
                _lastSentThrottle = throttle;
                _lastSentTimestamp = now;
            }
        }
    }

    private bool Disconnect()
    {
        lock (_stateLock)
        {
            if (_device is null)
            {
                return false;
            }

            _device.SendCommand("SET_RUMBLE=0,0");
            _device.Dispose();
            _device = null;
            Device = null;
            _brakeOutput = _throttleOutput = 0;
            return true;
        }
    }

    public async ValueTask DisposeAsync()
    {
        _cancellationTokenSource?.Cancel();
        if (_updateTask is not null)
        {
            try
            {
                await _updateTask;
            }
            catch (OperationCanceledException)
            {
            }
        }

        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = null;
        _updateTask = null;
        Disconnect();
    }
}
