/*
 * Treats a status line as connected only when it starts with "RAUM " and ends with " · VERBUNDEN",
 * ignoring case.
 */
namespace DalraTor;

public static class RoomConnectionStatusPolicy
{
    public static bool IsConnected(string? status) =>
        !string.IsNullOrWhiteSpace(status) &&
        status.StartsWith("RAUM ", StringComparison.OrdinalIgnoreCase) &&
        status.EndsWith(" · VERBUNDEN", StringComparison.OrdinalIgnoreCase);
}
