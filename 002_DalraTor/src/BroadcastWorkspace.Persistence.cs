/*
 * Saves and restores the broadcast workspace, shuts down its subsystems, opens additional
 * race-control windows and runs the incident steps of assigning, voting and finalising. Most
 * changes to `_state` end in a silent `SaveWorkspace`. That call writes the state as JSON, with
 * the incident list replaced by every incident of the session. Additional windows share `_state`
 * and this control's callbacks. Each one records in its layout whether it should reopen on the
 * next start. `ShutdownAsync` stops the timers and saves before it closes any window, so that flag
 * is still set in the saved file.
 */
using System.ComponentModel;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Calnevo.Localization;
namespace DalraTor
{
    public partial class BroadcastWorkspace : UserControl
    {
        /// <summary>
        /// Keeps a bounded log, newest entry first. A blank id or an id already present (ordinal
        /// match) is ignored, so re-recording the same event adds nothing. Details are cut to 300
        /// characters. A 501st entry pushes the oldest one off the end. Each accepted entry is
        /// saved silently.
        /// </summary>
        private void RecordRaceControlLog(string id, string actor, string category, string details)
        {
            if (string.IsNullOrWhiteSpace(id) || _state.RaceControlLog.Any(entry =>
                    entry.Id.Equals(id, StringComparison.Ordinal)))
            {
                return;
            }

            _state.RaceControlLog.Insert(0, new RaceControlLogEntry
            {
                Id = id,
                Actor = string.IsNullOrWhiteSpace(actor) ? "SYSTEM" : actor,
                Category = category,
                Details = details.Length <= 300 ? details : details[..300]
            });
            while (_state.RaceControlLog.Count > 500)
            {
                _state.RaceControlLog.RemoveAt(_state.RaceControlLog.Count - 1);
            }
            SaveWorkspace(true);
        }
        /// <summary>
        /// Saves with error messages enabled, then logs the save as activity even if the save
        /// failed.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e) { SaveWorkspace(); AddActivity("Projekt gespeichert"); }

        /// <summary>
        /// Caches the first shutdown task, so later calls get the same task and the cleanup runs
        /// only once.
        /// </summary>
        public Task ShutdownAsync() => _shutdownTask ??= ShutdownCoreAsync();

        private async Task ShutdownCoreAsync()
        {
            // The flag is set first so that each workspace window's Closed handler, fired below,
            // leaves `OpenOnStartup` alone and skips its own save.
            _shutdownInProgress = true;
            _operationsWindow?.Close();
            _operationsAccessTimer.Stop();
            _operationsDemo.Dispose();
            MemberEditorPopup.IsOpen = false;
            IsEnabled = false;
            _raceUiTimer.Stop();
            _stewardAvailabilityTimer.Stop();
            _autosaveTimer.Stop();
            _widgetSaveTimer?.Stop();
            // Saving before any window is closed keeps `OpenOnStartup` true for open workspaces,
            // so they are restored on the next start.
            SaveWorkspace(true);

            var failures = new List<Exception>();
            // Iterates over a copy because each window's Closed handler removes it from
            // `_raceWorkspaceWindows` during `Close`.
            foreach (var workspaceWindow in _raceWorkspaceWindows.ToArray())
            {
                RunCleanupStep(workspaceWindow.Close);
            }

            _raceWorkspaceWindows.Clear();
            RunCleanupStep(_automation.Dispose);
            _broadcastScreenTimer.Stop();
            // Unhooked before the capture is disposed, so that no later frame renders into a
            // disposed capture.
            CompositionTarget.Rendering -= RenderWindowCaptureOutput;
            RunCleanupStep(_broadcastScreenCapture.Dispose);
            RunCleanupStep(RestoreWindowCaptureSource);
            if (_browserSourceServer is not null)
            {
                RunCleanupStep(_browserSourceServer.Dispose);
            }

            // The two async disposals are each wrapped, so a failure in the first does not skip
            // the second. Their exceptions are gathered and rethrown together at the end.
            try { await _iracing.DisposeAsync(); }
            catch (Exception exception) { failures.Add(exception); }
            try { await _room.DisposeAsync(); }
            catch (Exception exception) { failures.Add(exception); }

            if (failures.Count > 0)
            {
                throw new AggregateException("Broadcast cleanup failed.", failures);
            }
        }

        /// <summary>
        /// Stores the current layout and the trimmed project name in `_state`, then writes the
        /// merged JSON to `_savePath`. Any exception is caught. With `silent` set, a failed save is
        /// dropped without notice; otherwise a message box reports it.
        /// </summary>
        private void SaveWorkspace(bool silent = false)
        {
            try
            {
                CaptureRaceControlLayout();
                _state.ProjectName = ProjectNameBox.Text.Trim();
                WorkspacePersistence.Save(_savePath, SavedState(), new JsonSerializerOptions { WriteIndented = true });
            }
            catch (Exception exception)
            {
                if (!silent)
                {
                    MessageBox.Show(ModuleLanguage.Text("Der Arbeitsstand konnte nicht gespeichert werden.\n\n" + exception.Message), ModuleLanguage.Text("Speichern fehlgeschlagen"));
                }
            }
        }

        /// <summary>
        /// Does the same steps as `SaveWorkspace` but reports the outcome as a text instead of a
        /// dialog. A failed save returns the error message and does not throw.
        /// </summary>
        public string TryEmergencySave()
        {
            try
            {
                CaptureRaceControlLayout();
                _state.ProjectName = ProjectNameBox.Text.Trim();
                WorkspacePersistence.Save(_savePath, SavedState(), new JsonSerializerOptions { WriteIndented = true });
                return $"Arbeitsstand wurde unmittelbar nach {_savePath} gesichert.";
            }
            catch (Exception exception)
            {
                return $"Notsicherung fehlgeschlagen: {exception.Message}. Die letzte automatische Sicherung bleibt erhalten.";
            }
        }

        /// <summary>
        /// The state as saved, with every incident of the session: the desk's filter keeps only
        /// the matching ones in the store, and a save must not lose the others.
        /// </summary>
        private System.Text.Json.Nodes.JsonNode SavedState()
        {
            // `_state` itself is not changed; only the serialized node gets the full session
            // incident list in place of the filtered one.
            var state = JsonSerializer.SerializeToNode(_state)!;
            state[nameof(WorkspaceState.Incidents)] = JsonSerializer.SerializeToNode(_raceContext.SessionIncidents);
            return state;
        }

        /// <summary>
        /// Keeps `_state.ProjectName` current between saves. Each save trims and copies the name
        /// again anyway.
        /// </summary>
        private void ProjectNameBox_LostFocus(object sender, RoutedEventArgs e) => _state.ProjectName = ProjectNameBox.Text.Trim();

        private void SeedTiming()
        {
            // Fills the timing collection with fixed sample rows. The last row starts again at
            // position 01 because it belongs to a second class.
            foreach (var row in new[] {
                new TimingRow { Position="01", Number="27", Driver="M. Weber", Class="GT3", Gap="FÜHREND", Last="2:18.421", Pit="" },
                new TimingRow { Position="02", Number="91", Driver="J. Larsen", Class="GT3", Gap="+1.842", Last="2:18.733", Pit="" },
                new TimingRow { Position="03", Number="14", Driver="A. Miller", Class="GT3", Gap="+3.264", Last="2:19.105", Pit="RAUS" },
                new TimingRow { Position="04", Number="117", Driver="P. Specker", Class="GT3", Gap="+4.120", Last="2:18.997", Pit="" },
                new TimingRow { Position="01", Number="08", Driver="C. Novak", Class="P2", Gap="FÜHREND", Last="2:04.882", Pit="" }
            }) _raceTimingRows.Add(row);

            // Both grids are bound to the same collection, so they always show the same rows.
            TimingGrid.ItemsSource = _raceTimingRows;
            RaceTimingGrid.ItemsSource = _raceTimingRows;
            UpdateIncidentCount();
            // Deferred through the dispatcher, so it runs after the current work instead of inside
            // this call.
            Dispatcher.BeginInvoke(new Action(RenderAndHook));
        }
        private void OpenRaceWorkspace_Click(object sender, RoutedEventArgs e)
        {
            // Windows that are no longer visible are pruned first, so their slot numbers count as
            // free again.
            _raceWorkspaceWindows.RemoveAll(window => !window.IsVisible);
            var occupiedNumbers = _raceWorkspaceWindows.Select(window => window.WorkspaceNumber);
            var slotNumber = RaceWorkspaceSlotPolicy.NextAvailable(occupiedNumbers);
            // A null slot means every slot is taken. The last window is brought forward instead of
            // opening a new one.
            if (slotNumber is null)
            {
                MessageBox.Show(ModuleLanguage.Text("Es können maximal drei zusätzliche Arbeitsflächen gleichzeitig geöffnet werden."), ModuleLanguage.Text("Arbeitsflächen"));
                _raceWorkspaceWindows.Last().Activate();
                return;
            }
            var number = slotNumber.Value;
            // A layout for the slot is created on first use and stored in `_state`, so it is saved
            // and reused the next time that slot opens.
            if (!_state.RaceControlLayout.AdditionalWorkspaces.TryGetValue(number, out var workspaceLayout))
                _state.RaceControlLayout.AdditionalWorkspaces[number] = workspaceLayout = new RaceWorkspaceLayoutState();
            ShowRaceWorkspace(number, workspaceLayout);
        }
        /// <summary>
        /// The guard flag limits this to one run per control. A window that fails to open is logged
        /// as activity, and the remaining slots are still tried.
        /// </summary>
        private void RestoreAdditionalRaceWorkspaces()
        {
            if (_additionalWorkspacesRestored) return;
            _additionalWorkspacesRestored = true;
            foreach (var number in RaceWorkspaceSlotPolicy.OpenOnStartup(_state.RaceControlLayout.AdditionalWorkspaces))
            {
                var layout = _state.RaceControlLayout.AdditionalWorkspaces[number];
                try { ShowRaceWorkspace(number, layout); }
                catch (Exception exception) { AddActivity($"ZUSATZFLÄCHE {number} KONNTE NICHT WIEDERHERGESTELLT WERDEN · {exception.Message}"); }
            }
        }
        /// <summary>
        /// A visible window for the same slot is only activated, so a slot never has two visible
        /// windows. The new window gets the shared incident and timing collections plus delegates
        /// back into this control for every action.
        /// </summary>
        private void ShowRaceWorkspace(int number, RaceWorkspaceLayoutState workspaceLayout)
        {
            if (_raceWorkspaceWindows.FirstOrDefault(window => window.IsVisible && window.WorkspaceNumber == number) is { } visibleWindow) { visibleWindow.Activate(); return; }
            var workspace = new RaceWorkspaceWindow(_state.Incidents, _raceTimingRows,
                () => _lastRaceSnapshot,
                StewardOptions,
                OpenIncidentReplayAsync,
                ClaimIncidentAsync,
                ReleaseIncidentAsync,
                AddInvestigationNoteAsync,
                AddSelectedParticipantAsync,
                AssignIncidentFromWorkspaceAsync,
                SaveDecisionFromWorkspaceAsync,
                FinalizeDecisionFromWorkspaceAsync,
                ApplyPenaltyAsync,
                ConfirmPenaltyAsync,
                ReleasePenaltyDispatchAsync,
                SendPrivateIncidentMessageAsync,
                SendRaceControlCommandAsync,
                SendReplayAndTrackAsync,
                SaveReplayEvidenceAsync,
                SaveDriverNoteAsync,
                CreateRaceControlReadinessReport,
                CreateEffectiveIRacingDiagnosticSnapshot, () => SaveWorkspace(true),
                CurrentOperatorName,
                _raceContext, _automation, _iracing, _state, workspaceLayout, number);
            workspace.Owner = Window.GetWindow(this);
            // After shutdown has begun, the handler only drops the window from the list. At any
            // other time it also clears `OpenOnStartup` and saves, so a window the user closed is
            // not reopened.
            workspace.Closed += (_, _) =>
            {
                _raceWorkspaceWindows.Remove(workspace);
                if (_shutdownInProgress) return;
                workspaceLayout.OpenOnStartup = false;
                SaveWorkspace(true);
            };
            _raceWorkspaceWindows.Add(workspace);
            // The flag is set and saved as soon as the window is shown, so a restart after an
            // abrupt exit restores it.
            workspaceLayout.OpenOnStartup = true;
            workspace.Show(); SaveWorkspace(true);
        }

        private async Task OpenIncidentReplayAsync(IncidentItem item)
        {
            // Asks for a jump to the incident with the configured pre-roll while keeping the
            // current camera. A failed request is shown to the user.
            EnsureCollaborativeConnection(); var (ok, message) = await SendReplayAndTrackAsync(new ReplayControlCommand { Action = "jump", Incident = item, KeepCurrentCamera = true, PreRollSeconds = _state.ReplayPreRollSeconds }); if (!ok) MessageBox.Show(ModuleLanguage.Text(message), ModuleLanguage.Text("Replay nicht verfügbar"));
        }

        /// <summary>
        /// Checks run in order: finalised incidents are refused, then `CanChangeIncidentAssignment`
        /// may refuse with its own message. Only then is the incident changed. The change is
        /// audited and saved locally before it is sent to the room.
        /// </summary>
        private async Task AssignIncidentFromWorkspaceAsync(IncidentItem item, string assignee, string status)
        {
            EnsureCollaborativeConnection();
            if (!IncidentWorkflowPolicy.CanEditReview(item))
            {
                MessageBox.Show(ModuleLanguage.Text("Dieser Vorfall ist bereits finalisiert und kann nicht erneut zugewiesen werden."), ModuleLanguage.Text("Vorfall abgeschlossen"));
                return;
            }
            if (!CanChangeIncidentAssignment(item, assignee, status, out var assignmentError))
            {
                MessageBox.Show(ModuleLanguage.Text(assignmentError), ModuleLanguage.Text("Zuweisung nicht erlaubt"));
                return;
            }
            item.AssignedTo = assignee;
            item.Status = status;
            AddAudit(item, CurrentOperatorName(), "ZUGEWIESEN", assignee); SaveWorkspace(true);
            await _room.SendAsync(new RoomMessage { Type = "assignment", Sender = CurrentOperatorName(), Text = item.Id + " wurde " + assignee + " zugewiesen.", Incident = item });
        }

        /// <summary>
        /// Records the operator's vote. A name match without regard to case first removes this
        /// steward's earlier vote, so a new vote replaces the old one.
        /// </summary>
        private async Task SaveDecisionFromWorkspaceAsync(IncidentItem item, string decision, string note)
        {
            EnsureCollaborativeConnection();
            if (!IncidentWorkflowPolicy.CanEditReview(item))
            {
                MessageBox.Show(ModuleLanguage.Text("Dieser Vorfall ist bereits finalisiert. Stimmen und Notizen können danach nicht mehr verändert werden."), ModuleLanguage.Text("Entscheidung abgeschlossen"));
                return;
            }
            if (!CanChangeIncidentAssignment(item, item.AssignedTo, "ABSTIMMUNG", out var assignmentError))
            {
                MessageBox.Show(ModuleLanguage.Text(assignmentError), ModuleLanguage.Text("Vorfall nicht übernommen"));
                return;
            }
            var steward = CurrentOperatorName();
            var noteValue = LimitText(note, 4000);
            item.Votes ??= [];
            item.Votes.RemoveAll(existing => existing.Steward.Equals(steward, StringComparison.OrdinalIgnoreCase));
            var vote = new StewardVote { Steward = steward, Decision = decision, Note = noteValue };
            item.Votes.Add(vote);
            item.Decision = decision;
            item.Notes = noteValue;
            AddAudit(item, steward, "STIMME", decision);

            // Shortcut for a single steward: with at most one steward option, no steward waiting
            // to reconnect and the right to finalise, the vote is finalised at once instead of
            // waiting for others.
            if (StewardOptions.Count <= 1 && _stewardAvailability.PendingDisconnects == 0 && CanFinalizeRoomDecision())
            {
                var consensus = CalculateDecisionConsensus(item);
                var assessment = DecisionFinalizationPolicy.Assess(consensus, decision, noteValue);
                // When the assessment refuses, the method returns before the room message and
                // before the save at the end.
                if (!assessment.Allowed)
                {
                    MessageBox.Show(ModuleLanguage.Text(assessment.Reason), ModuleLanguage.Text("Finalisierung nicht möglich"));
                    return;
                }
                item.FinalizedBy = steward;
                item.FinalDecision = CreateFinalDecisionRecord(consensus, assessment, decision, steward, noteValue);
                // "Keine weitere Maßnahme" closes the incident. Any other decision marks it
                // decided.
                item.Status = decision == "Keine weitere Maßnahme" ? "GESCHLOSSEN" : "ENTSCHIEDEN";
                AddAudit(item, steward, "MEHRHEITSENTSCHEIDUNG FINALISIERT", $"{decision} · {consensus.VotesCast}/{consensus.EligibleStewards} Stimmen");
                await _room.SendAsync(new RoomMessage { Type = "decision", Sender = steward, Text = $"{item.Id}: {decision}. {noteValue}", Incident = item });
            }
            else
            {
                // Otherwise the incident stays open for voting, and only this vote is sent to the
                // room.
                item.Status = "ABSTIMMUNG";
                await _room.SendAsync(new RoomMessage { Type = "vote", Sender = steward, Text = item.Id + ": Stimme für " + decision, Incident = item, Vote = vote });
            }
            SaveWorkspace(true);
        }

        /// <summary>
        /// Leader finalisation. It needs the right to finalise, an incident not locked by a started
        /// penalty, an allowed decision and, while a room session is active, no steward waiting to
        /// reconnect. Only then is the consensus assessed and confirmed by the user.
        /// </summary>
        private async Task FinalizeDecisionFromWorkspaceAsync(IncidentItem item, string decision, string note)
        {
            EnsureCollaborativeConnection();
            if (!CanFinalizeRoomDecision())
            {
                MessageBox.Show(ModuleLanguage.Text("Nur der Reko-Leiter kann eine gemeinsame Entscheidung finalisieren."), ModuleLanguage.Text("Entscheidung nicht freigegeben"));
                return;
            }
            if (!IncidentWorkflowPolicy.CanFinalize(item))
            {
                MessageBox.Show(ModuleLanguage.Text("Die Entscheidung ist gesperrt, weil der iRacing-Strafvorgang bereits begonnen oder bestätigt wurde."), ModuleLanguage.Text("Entscheidung gesperrt"));
                return;
            }
            if (!DecisionConsensusPolicy.IsAllowedDecision(decision))
            {
                MessageBox.Show(ModuleLanguage.Text("Die gewählte Entscheidung ist nicht gültig."), ModuleLanguage.Text("Entscheidung gesperrt"));
                return;
            }
            if (_room.HasActiveRoomSession && _stewardAvailability.PendingDisconnects > 0)
            {
                MessageBox.Show(ModuleLanguage.Text("Mindestens ein Reko-Mitglied befindet sich noch in der geschützten Wiederverbindungsphase. Die Finalisierung bleibt bis zur Klärung gesperrt."), ModuleLanguage.Text("Abstimmung vorübergehend geschützt"));
                return;
            }
            var noteValue = LimitText(note, 4000);
            var consensus = CalculateDecisionConsensus(item);
            var assessment = DecisionFinalizationPolicy.Assess(consensus, decision, noteValue);
            if (!assessment.Allowed)
            {
                MessageBox.Show(ModuleLanguage.Text(assessment.Reason), ModuleLanguage.Text("Finalisierung nicht möglich"));
                return;
            }
            // A user who cancels the confirmation leaves the incident unchanged.
            if (!ConfirmFinalDecision(item, decision)) return;
            var steward = CurrentOperatorName();
            item.Decision = decision;
            item.Notes = noteValue;
            item.FinalizedBy = steward;
            item.FinalDecision = CreateFinalDecisionRecord(consensus, assessment, decision, steward, noteValue);
            item.Status = decision == "Keine weitere Maßnahme" ? "GESCHLOSSEN" : "ENTSCHIEDEN";
            // The audit label tells a leader override apart from a majority decision, using the
            // assessment's `LeaderOverride`.
            AddAudit(item, steward, assessment.LeaderOverride ? "LEITERENTSCHEIDUNG FINALISIERT" : "MEHRHEITSENTSCHEIDUNG FINALISIERT", $"{decision} · {consensus.VotesCast}/{consensus.EligibleStewards} Stimmen");
            UpdateIncidentCount(); SaveWorkspace(true);
            await _room.SendAsync(new RoomMessage { Type = "decision", Sender = steward, Text = $"{item.Id}: {decision}. {item.Notes}", Incident = item });
        }

        /// <summary>
        /// Makes sure the participant list exists and holds the incident's own car. The car is
        /// added only when its number is not blank and no participant has the exact same number, so
        /// repeated calls add no duplicates.
        /// </summary>
        private static void EnsureIncidentParticipants(IncidentItem incident)
        {
            incident.Participants ??= [];
            if (!string.IsNullOrWhiteSpace(incident.CarNumber) && !incident.Participants.Any(participant => participant.CarNumber == incident.CarNumber))
                incident.Participants.Add(new IncidentParticipant { CarIdx = incident.CarIdx, CarNumber = incident.CarNumber, DriverName = incident.DriverName });
        }
    }
}
