/*
 * Hands out workspace numbers 1 to 3 and lists which saved layouts open at startup, ignoring any
 * number outside that range.
 */
namespace DalraTor;

public static class RaceWorkspaceSlotPolicy
{
    public const int MaximumWorkspaces = 3;

    /// <summary>
    /// Returns the lowest free number: active {1, 3, 7} ignores 7 and returns 2, and null once all
    /// three are taken.
    /// </summary>
    public static int? NextAvailable(IEnumerable<int> activeWorkspaceNumbers)
    {
        var active = activeWorkspaceNumbers.Where(number => number is >= 1 and <= MaximumWorkspaces).ToHashSet();
        for (int number = 1; number <= MaximumWorkspaces; number++)
            if (!active.Contains(number)) return number;
        return null;
    }

    /// <summary>
    /// Keys of in-range layouts flagged OpenOnStartup, in ascending order.
    /// </summary>
    public static IReadOnlyList<int> OpenOnStartup(IReadOnlyDictionary<int, RaceWorkspaceLayoutState> layouts) =>
        [.. layouts.Where(pair => pair.Key is >= 1 and <= MaximumWorkspaces && pair.Value.OpenOnStartup).Select(pair => pair.Key).OrderBy(number => number).Take(MaximumWorkspaces)];
}
