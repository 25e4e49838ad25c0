/*
 * Maps a failure attempt count to a reconnect wait. Attempt 0 waits 2 s, attempts 3 and above stay
 * at 15 s, and negative attempts clamp to 2 s.
 */
namespace DalraTor;

/// <summary>Begrenzte Wartezeiten für unvorhergesehene Abbrüche der Echtzeit-Verbindung.</summary>
public static class RoomReconnectPolicy
{
    private static readonly TimeSpan[] Delays = [
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(4),
        TimeSpan.FromSeconds(8),
        TimeSpan.FromSeconds(15)
    ];

    public static TimeSpan DelayAfterFailure(int attempt) =>
        Delays[Math.Clamp(attempt, 0, Delays.Length - 1)];
}
