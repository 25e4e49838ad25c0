/*
 * Carries one replay control request, and checks its action name and numeric ranges before the
 * request is used.
 */
namespace DalraTor;

public sealed class ReplayControlCommand
{
    public IncidentItem Incident { get; set; } = null!;
    public bool Next { get; set; }
    public bool SearchIncident { get; set; }
    public string Action { get; set; } = "jump";
    public string CarNumber { get; set; } = "";
    public int Speed { get; set; } = 1;
    public int CameraGroup { get; set; } = 1;
    public int CameraNumber { get; set; }
    public bool KeepCurrentCamera { get; set; }
    public double PreRollSeconds { get; set; } = 8;
}

public static class ReplayControlPolicy
{
    /// <summary>
    /// IsValid matches against this list case-insensitively, so "Jump" is accepted.
    /// </summary>
    public static readonly string[] Actions = ["jump", "speed", "seek", "camera", "live"];

    public static bool IsValid(string? action, int speed, int cameraGroup, int cameraNumber, double preRollSeconds)
    {
        // A null action is compared as an empty string, which is not in the list, so it fails.
        // Speed must be −16..16, camera values must fit an unsigned 16-bit number, and pre-roll
        // must be finite within 0–60.
        if (!Actions.Contains(action ?? "", StringComparer.OrdinalIgnoreCase)) return false;
        return speed is >= -16 and <= 16 &&
               cameraGroup is >= 0 and <= ushort.MaxValue &&
               cameraNumber is >= 0 and <= ushort.MaxValue &&
               double.IsFinite(preRollSeconds) && preRollSeconds is >= 0 and <= 60;
    }
}
