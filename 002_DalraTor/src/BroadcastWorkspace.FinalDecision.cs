/*
 * Handles two workspace actions: finalizing the steward decision for the selected incident, and
 * sending a replay control command. A replay command goes straight to the local simulator
 * connection when no room is connected. Otherwise it is sent to the room as a request that waits
 * up to five seconds for a reply. The reply is matched by a fresh request id that keys a
 * TaskCompletionSource in _pendingRemoteCommands, and that entry is removed whether the wait
 * succeeds, times out or throws.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;
using SVappsLAB.iRacingTelemetrySDK;

namespace DalraTor;

public partial class BroadcastWorkspace : System.Windows.Controls.UserControl
{
    private async Task UpdateFinalDecisionAsync()
    {
        // Does nothing when no incident row is selected.
        if (IncidentGrid.SelectedItem is not IncidentItem item) return;
        if (!CanFinalizeRoomDecision())
        {
            MessageBox.Show(Calnevo.Localization.ModuleLanguage.Text("Nur der Reko-Leiter kann eine gemeinsame Entscheidung finalisieren."),
                Calnevo.Localization.ModuleLanguage.Text("Entscheidung nicht freigegeben"));
            return;
        }
        // Falls back to the item's stored decision when no ComboBoxItem is selected or its content
        // is null.
        var decision = (DecisionBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? item.Decision;
        await FinalizeDecisionAsync(item, decision, CurrentOperatorName(), true);
    }

    /// <summary>
    /// Every rejection is returned as a false flag with a German reason text, so callers show the
    /// result text in both cases.
    /// </summary>
    private async Task<(bool Accepted, string Result)> SendReplayControlAsync(ReplayControlCommand command)
    {
        if (_shutdownInProgress || _overviewExample || !_operationsAccess())
            return (false, "Keine Freigabe, Beispieldaten oder Modul geschlossen: Replay-Steuerung gesperrt.");
        if (_demoRoomActive) return (false, "Demo-Raum: Echte Replay-Befehle sind gesperrt.");
        // The "N" format gives 32 hex digits without hyphens, so the id is "replay:" followed by
        // 32 characters.
        var requestId = "replay:" + Guid.NewGuid().ToString("N");
        var description = DescribeReplayCommand(command);
        // Only builds the failure tuple, so every rejection path has the same awaited shape.
        async Task<(bool Accepted, string Result)> PersistRejectedAync(string reason)
            => (false, reason);
        if (!ReplayControlPolicy.IsValid(command.Action, command.Speed, command.CameraGroup, command.CameraNumber, command.PreRollSeconds))
            return await PersistRejectedAync("Der Replay-Befehl ist ungültig.");
        // While a room session is active but reconnecting, the command is refused instead of being
        // run locally.
        if (!_room.IsConnected)
        {
            if (_room.HasActiveRoomSession) return await PersistRejectedAync("Der Internetraum wird gerade neu verbunden. Der Replay-Befehl wurde nicht lokal ausgeführt.");
            var localReplayResult = _iracing.ExecuteReplayControl(command);
            if (localReplayResult.Sent) RecordRaceControlLog(requestId, OperatorNameBox.Text.Trim(), "REPLAY", description);
            if (!localReplayResult.Sent) return await PersistRejectedAync(localReplayResult.Message);
            return (true, localReplayResult.Message);
        }
        var localParticipant = _roomParticipants.GetValueOrDefault(_room.LocalParticipantId);
        if (localParticipant == null || !RaceControlRolePolicy.IsRaceControl(localParticipant.Role))
            return await PersistRejectedAync($"Die aktuelle Raumrolle {localParticipant?.Role ?? "Unbekannt"} darf keine Replay-Untersuchung steuern.");
        // RunContinuationsAsynchronously keeps the code that completes the source from running
        // this method's continuation inline on its own stack.
        var tcs = new TaskCompletionSource<(bool Accepted, string Result)>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending, so a reply that arrives quickly still finds its entry.
        _pendingRemoteCommands[requestId] = tcs;
        try
        {
            await _room.SendAsync(new RoomMessage
            {
                Type = "replay-command-request",
                Sender = OperatorNameBox.Text.Trim(),
                RequestId = requestId,
                ReplayControl = command,
                IncidentId = command.Incident?.Id ?? "",
                CarNumber = command.CarNumber,
                Text = "Replay-Aktion angefordert: " + command.Action
            });
            // Races the reply against a 5-second delay; when the delay finishes first, a rejection
            // is returned and the finally block still removes the entry.
            if (await Task.WhenAny(tcs.Task, Task.Delay(TimeSpan.FromSeconds(5))) != tcs.Task)
                return await PersistRejectedAync("Der iRacing-Host hat den Replay-Befehl nicht innerhalb von 5 Sekunden bestätigt.");
            var outcome = await tcs.Task;
            // Logging and audit sharing run only when Add reports the id as new, so they happen at
            // most once per request id.
            if (outcome.Accepted && _commandAudits.Add(requestId))
            {
                RecordRaceControlLog(requestId, OperatorNameBox.Text.Trim(), "REPLAY", description);
                await TryShareCommandAuditAsync("replay-audit", requestId, description,
                    "Replay-Aktion ausgeführt", true);
            }
            return outcome.Accepted ? (true, outcome.Result)
                : await PersistRejectedAync(outcome.Result);
        }
        catch (Exception ex)
        {
            // Any exception from sending or audit sharing is turned into a rejection that carries
            // the exception message.
            return await PersistRejectedAync($"Der Replay-Befehl konnte nicht übertragen werden: {ex.Message}");
        }
        finally
        {
            _pendingRemoteCommands.Remove(requestId);
        }
    }
}
