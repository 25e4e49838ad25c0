using BridaLor.Rumble;

namespace BridaLor.Settings;

/// <summary>
/// The Rumble page's saved setting of one effect, stored in ApplicationSettings.RumbleEffects.
/// RumbleController fills in each effect that has none: on, full strength, its own motor target.
/// </summary>
public sealed class RumbleEffectSettings
{
    public bool Enabled { get; set; } = true;

    public int StrengthPercent { get; set; } = 100;

    public RumbleMotorTarget Target { get; set; }
}
