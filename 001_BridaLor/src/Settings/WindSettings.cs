/*
 * Plain settings object whose initializers are the values a new instance starts with; nothing here
 * validates or clamps them.
 */
using BridaLor.Models;
using BridaLor.Wind;

namespace BridaLor.Settings;

/// <summary>
/// The Wind page's and WindController's saved settings, stored as ApplicationSettings.Wind.
/// Powers are percentages; WindCalculator clamps every value on read.
/// </summary>
public sealed class WindSettings
{
    public WindMode Mode { get; set; } = WindMode.SpeedBased;

    /// <summary>
    /// Starts as the enum's zero value, since it has no initializer.
    /// </summary>
    public SpeedBasedWindMode SpeedBasedMode { get; set; }

    /// <summary>
    /// Each new instance gets its own four-point list, so changing one instance's curve leaves
    /// another's untouched.
    /// </summary>
    public List<WindCurvePoint> ManualCurvePoints { get; set; } =
        [new(0, 0), new(100, 40), new(200, 80), new(300, 100)];

    public int MaximumSpeedKmh { get; set; } = 250;
    /// <summary>
    /// Minimum powers without an initializer start at 0, against maxima of 100.
    /// </summary>
    public int SpeedBasedMinimumPower { get; set; }
    public int SpeedBasedMaximumPower { get; set; } = 100;
    public int SmoothingPercent { get; set; } = 50;

    public bool IgnitionEnabled { get; set; }
    public int IgnitionPower { get; set; } = 10;

    public int LeftFanMaximumPower { get; set; } = 100;
    public int RightFanMaximumPower { get; set; } = 100;

    public bool StaticWindEnabled { get; set; }
    public int StaticPower { get; set; } = 50;
    public int StaticPowerStep { get; set; } = 10;
    public int StaticMinimumPower { get; set; }
    public int StaticMaximumPower { get; set; } = 100;

    public InputBinding StaticToggleBinding { get; set; } = new();
    public InputBinding StaticIncreaseBinding { get; set; } = new();
    public InputBinding StaticDecreaseBinding { get; set; } = new();
}
