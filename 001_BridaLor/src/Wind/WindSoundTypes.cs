/*
 * Declares whether wind is static or follows speed, and how the speed-based mapping is set.
 */
namespace BridaLor.Wind;

public enum WindMode
{
    Static,
    SpeedBased
}

public enum SpeedBasedWindMode
{
    Automatic,
    ManualCurve
}
