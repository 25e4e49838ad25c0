/*
 * Lets one class declare, non-inherited, the telemetry variables it needs.
 */
namespace SVappsLAB.iRacingTelemetrySDK;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
internal sealed class RequiredTelemetryVarsAttribute : Attribute
{
    private readonly TelemetryVar[] _vars;
    
    public RequiredTelemetryVarsAttribute(params TelemetryVar[] vars)
    {
        // No arguments store an empty array.
        _vars = vars;
    }
}
