/*
 * Turns free text into an iRacing chat command addressed to one car, to everyone, or to race
 * control. A driver-addressed message needs a valid car number. The text has its whitespace
 * collapsed and is cut so the whole command fits in 180 characters, then IRacingCommandPolicy
 * checks the finished command. TryBuildPrivateCommand is the driver shortcut that takes the car
 * number from an incident. CreateDispatchKey ties an incident to a specific command text. On
 * failure, command is empty and reason holds a German message.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DalraTor;

public static class IRacingMessagePolicy
{
    public static bool TryBuildPrivateCommand(IncidentItem incident, string message, out string command, out string reason)
        => TryBuildChatCommand(
            IRacingChatAudience.Driver,
            incident.CarNumber,
            message,
            out command,
            out reason);

    public static bool TryBuildChatCommand(
        IRacingChatAudience audience,
        string carNumber,
        string message,
        out string command,
        out string reason)
    {
        command = "";
        reason = "";
        // Null becomes empty and leading '#' characters are removed, so "#07" gives "07". Only the
        // Driver audience requires 1 to 6 characters that all pass char.IsDigit.
        var normalizedCarNumber = (carNumber ?? "").Trim().TrimStart('#');
        if (audience == IRacingChatAudience.Driver
            && (normalizedCarNumber.Length is < 1 or > 6 || !normalizedCarNumber.All(char.IsDigit)))
        {
            reason = "Der privaten Nachricht ist kein gültiges Fahrzeug zugeordnet.";
            return false;
        }
        // CR and LF become spaces, and splitting on spaces without empty entries then rejoining
        // collapses space runs and trims the ends. For example, "  a\r\n  b " becomes "a b". Tabs
        // are not separators.
        var normalized = string.Join(
            " ",
            (message ?? "")
                .Replace('\r', ' ')
                .Replace('\n', ' ')
                .Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (normalized.Length == 0)
        {
            reason = "Die private Nachricht ist leer.";
            return false;
        }

        var prefix = audience switch
        {
            IRacingChatAudience.All => "/all ",
            IRacingChatAudience.RaceControl => "/rc ",
            _ => $"/#{normalizedCarNumber} "
        };
        // The limit includes the prefix: "/#12 " is 5 characters, which leaves 175 for the text.
        // After cutting, TrimEnd can shorten it further.
        var limit = 180 - prefix.Length;
        if (normalized.Length > limit)
            normalized = normalized[..limit].TrimEnd();
        command = prefix + normalized;
        // Validation runs on the complete, truncated command. On failure the command is cleared so
        // callers never get a rejected string.
        if (!IRacingCommandPolicy.TryValidateSyntax(command, out _))
        {
            reason = "Die private Nachricht enthält Zeichen, die iRacing nicht sicher verarbeiten kann.";
            command = "";
            return false;
        }
        return true;
    }

    public static string CreateDispatchKey(IncidentItem incident, string command)
    {
        // The key uses the first 16 hex characters of the SHA-256 hash of the UTF-8 command. The
        // same incident and the same text give the same key, and changed text gives a new one.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(command)))[..16];
        return incident.Id + ":private-message:" + hash;
    }
}
