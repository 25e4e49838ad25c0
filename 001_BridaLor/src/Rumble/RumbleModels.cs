/*
 * Declares the rumble effects that can be configured and which motor an effect drives: brake,
 * throttle or both.
 */
namespace BridaLor.Rumble;

public enum RumbleEffectType
{
    EngineVibration,
    GearShift,
    Abs,
    WheelLock,
    WheelSlip,
    RoadVibration,
    RoadImpact,
    Acceleration,
    Deceleration,
    LateralGForce,
    Speed,
    Throttle,
    Brake,
    TractionControl,
    TractionLoss,
    WheelImpact,
    RumbleStrips,
    WheelVibration,
    Jump,
    GearGrinding,
    GearMissed
}

public enum RumbleMotorTarget
{
    Both,
    Brake,
    Throttle
}
