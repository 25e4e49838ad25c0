/*
 * Decides whether a race-control command may be sent under a given role. TryValidateSyntax first
 * checks the raw text and the verb's argument shape, then IsAuthorized maps the role through
 * RaceControlRolePolicy to either the full leader set or the smaller steward set. Verbs starting
 * with '/' are message commands that skip both sets, and stewards are only kept off /all and /rc.
 * IsCar and IsBlackFlagModifier check individual argument tokens.
 */
namespace DalraTor;

/// <summary>
/// Vérifie qu'une commande construite depuis le panel Stewards est cohérente
/// avec le contrôle actif. Cette protection complète les vérifications du panel:
/// elle empêche un raccourci ou une commande modifiée de dépasser le module Leader.
/// </summary>
public static class IRacingCommandPolicy {
    private static readonly HashSet<string> LeaderCommands = new(StringComparer.OrdinalIgnoreCase) {
        "!yellow", "!pacelaps", "!pitclose", "!pitopen", "!restart", "!black",
        "!clear", "!clearall", "!eol", "!waveby", "!dq", "!advance", "!trackstate",
        "!gridset", "!gridstart", "!chat", "!nchat", "!remove", "!admin", "!nadmin", "!showdqs"
    };
    private static readonly HashSet<string> StewardCommands = new(StringComparer.OrdinalIgnoreCase) {
        "!black", "!clear", "!eol", "!waveby", "!dq", "!showdqs"
    };

    public static bool IsAuthorized(string? role, string? command) {
        // Syntax is checked before the role, so malformed text is refused for every role,
        // including unknown ones.
        if (!TryValidateSyntax(command, out var verb)) return false;
        bool leader = RaceControlRolePolicy.IsLeader(role), steward = RaceControlRolePolicy.IsSteward(role);
        if (!leader && !steward) return false;
        if (verb.StartsWith('/')) {
            // A steward may send "/team hi" but not "/rc hi"; a leader may send any message type
            // that passed syntax.
            return leader || (!verb.Equals("/all", StringComparison.OrdinalIgnoreCase)
                && !verb.Equals("/rc", StringComparison.OrdinalIgnoreCase));
        }
        // Every steward verb also appears in LeaderCommands, so the syntax check against
        // LeaderCommands covers both sets.
        return (leader ? LeaderCommands : StewardCommands).Contains(verb);
    }

    public static bool TryValidateSyntax(string? command, out string verb) {
        verb = "";
        // Text over 180 characters, or holding any control character such as a newline or tab, is
        // refused as a whole before splitting.
        if (string.IsNullOrWhiteSpace(command) || command.Length > 180 || command.Any(char.IsControl)) return false;
        var parts = command.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return false;
        // The verb is lowercased so it matches the lowercase switch labels below.
        verb = parts[0].ToLowerInvariant();
        if (verb.StartsWith('/')) {
            var messageType = verb[1..];
            // A message type needs text after it, so "/all" alone fails, and the type must be 1 to
            // 20 letters, digits, '_', '-' or '#'.
            return parts.Length >= 2 && messageType.Length is > 0 and <= 20
                && messageType.All(c => char.IsLetterOrDigit(c) || c is '_' or '-' or '#');
        }
        if (!LeaderCommands.Contains(verb)) return false;
        // Each verb fixes its argument count and ranges; "!pacelaps 25" fails the -20..20 range
        // and "!restart triple" fails.
        return verb switch {
            "!yellow" or "!pitclose" or "!clearall" or "!pitopen" or "!advance" or "!gridstart" => parts.Length == 1,
            "!trackstate" => parts.Length == 1 || (parts.Length == 2 && int.TryParse(parts[1], out var trackState) && trackState is >= -1 and <= 100),
            "!gridset" => parts.Length == 1 || (parts.Length == 2 && int.TryParse(parts[1], out var grid) && grid is >= 1 and <= 10),
            "!chat" or "!nchat" => parts.Length == 1 || (parts.Length == 2 && IsCar(parts[1])),
            "!pacelaps" => parts.Length == 2 && int.TryParse(parts[1], out var laps) && laps is >= -20 and <= 20,
            "!restart" => parts.Length == 2 && (parts[1].Equals("single", StringComparison.OrdinalIgnoreCase)
                || parts[1].Equals("double", StringComparison.OrdinalIgnoreCase)),
            "!waveby" or "!remove" or "!nadmin" or "!clear" or "!admin" or "!eol" or "!dq" => parts.Length == 2 && IsCar(parts[1]),
            "!showdqs" => parts.Length == 1 || (parts.Length == 2 && IsCar(parts[1])),
            "!black" => (parts.Length == 2 || parts.Length == 3) && IsCar(parts[1])
                && (parts.Length == 2 || IsBlackFlagModifier(parts[2])),
            _ => false
        };
    }

    /// <summary>
    /// Every leading '#' is stripped, so "#042" passes as 042, while "#" leaves nothing and fails.
    /// </summary>
    private static bool IsCar(string value) => value.TrimStart('#') is { Length: > 0 and <= 6 } trimmed && trimmed.All(char.IsDigit);

    /// <summary>
    /// Accepts "D", a lap 0 to 300, or L followed by 1 to 99; "L5" passes, "L0" fails.
    /// </summary>
    private static bool IsBlackFlagModifier(string value) =>
        value.Equals("D", StringComparison.OrdinalIgnoreCase)
        || int.TryParse(value, out var lap) && lap is >= 0 and <= 300
        || value.Length > 1 && value[0] is 'L' or 'l'
            && int.TryParse(value[1..], out var lapCount) && lapCount is >= 1 and <= 99;
}
