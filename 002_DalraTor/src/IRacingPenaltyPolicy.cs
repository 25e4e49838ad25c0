/*
 * Maps a German decision label and a car number to a PenaltyInstruction. The instruction holds an
 * iRacing "!black" or "!dq" command and a display label "#car · decision". Unmapped decisions fail
 * with a German reason. "Verwarnung" succeeds with a null command.
 */
using System.Linq;

namespace DalraTor;

public static class IRacingPenaltyPolicy
{
    public static bool TryCreate(string decision, string carNumber, out PenaltyInstruction instruction, out string reason)
    {
        instruction = default!;
        reason = "";
        // carNumber must not be null. After trimming and removing any leading '#', it must be 1 to
        // 6 characters that all pass char.IsDigit.
        var normalizedCarNumber = carNumber.Trim().TrimStart('#');
        if (normalizedCarNumber.Length is < 1 or > 6 || !normalizedCarNumber.All(char.IsDigit))
        {
            reason = "Dem Vorfall ist kein gültiger Fahrer zugeordnet.";
            return false;
        }
        // Null and "" mean different things here. "" means there is no mapping and the call fails;
        // null is the warning case, which succeeds without a command. For example, "10 Sekunden"
        // with "#5" gives "!black #5 10". L1 and L2 are lap holds, D is a drive-through, and a
        // bare !black is stop-and-go.
        var command = decision switch
        {
            "Stop-and-Hold 5 Sekunden" or "5 Sekunden" => $"!black #{normalizedCarNumber} 5",
            "Stop-and-Hold 10 Sekunden" or "10 Sekunden" => $"!black #{normalizedCarNumber} 10",
            "Stop-and-Hold 15 Sekunden" or "15 Sekunden" => $"!black #{normalizedCarNumber} 15",
            "Stop-and-Hold 30 Sekunden" or "30 Sekunden" => $"!black #{normalizedCarNumber} 30",
            "Stop-and-Hold 1 Runde" => $"!black #{normalizedCarNumber} L1",
            "Stop-and-Hold 2 Runden" => $"!black #{normalizedCarNumber} L2",
            "Durchfahrtsstrafe" => $"!black #{normalizedCarNumber} D",
            "Stop-and-Go-Strafe" => $"!black #{normalizedCarNumber}",
            "Disqualifikation" => $"!dq #{normalizedCarNumber}",
            "Verwarnung" => null,
            _ => ""
        };
        // "Keine weitere Maßnahme" also lands in the default branch but gets its own explanation.
        if (command == "")
        {
            reason = decision == "Keine weitere Maßnahme"
                ? "Diese Entscheidung enthält keine Strafe, die an iRacing gesendet werden kann."
                : "Diese Entscheidung ist keinem sicheren iRacing-Strafbefehl zugeordnet.";
            return false;
        }
        // Short labels get the long form, so "5 Sekunden" and "Stop-and-Hold 5 Sekunden" display
        // identically.
        var label = decision is "5 Sekunden" or "10 Sekunden" or "15 Sekunden" or "30 Sekunden"
            ? "Stop-and-Hold " + decision
            : decision;
        // The second argument is true only for the warning case, where the command is null. A
        // sample label is "#5 · Stop-and-Hold 10 Sekunden".
        instruction = new PenaltyInstruction(command, command is null, $"#{normalizedCarNumber} · {label}");
        return true;
    }
}
