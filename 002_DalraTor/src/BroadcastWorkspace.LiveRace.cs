/*
 * Runs the live race-control side of the workspace. It shows steward votes and consensus, confirms
 * final decisions and writes audit entries. It builds and sends private iRacing messages, merging
 * detected incidents into duplicates or grouped multi-car cases before publishing them to the
 * room. It applies telemetry snapshots to the status, timing and map views, forwards them to the
 * room at a throttled rate, and handles zoom and pan on the track map. Telemetry-thread callbacks
 * only hand data over, either by storing the newest snapshot or by queuing incident work on the
 * Dispatcher. Everything else runs on the UI thread against shared fields such as _state.Incidents
 * and _lastRaceSnapshot.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Calnevo.Localization;
using Microsoft.Win32;

namespace DalraTor;

public partial class BroadcastWorkspace : UserControl
{
    /// <summary>
    /// Builds the decision list with the final decision first, then all votes in stored order, then
    /// at most the 20 newest audit entries. It then colours the consensus text green on a majority,
    /// with the Warn brush on a tie or split votes, and the Muted brush otherwise.
    /// </summary>
    private void RefreshDecisionHistory(IncidentItem item)
    {
        // Null collections are replaced on the item itself, so the item keeps empty lists after
        // this call.
        item.Votes ??= new List<StewardVote>();
        item.AuditTrail ??= new List<IncidentAuditEntry>();
        IEnumerable<string> header = item.FinalDecision is null
            ? []
            : [item.FinalDecision.DisplayText];
        // Example: a final decision, three votes and 25 audit entries give 1 + 3 + 20 = 24 rows.
        _decisionHistoryList.ItemsSource = header.Concat(item.Votes.Select(vote => vote.DisplayText)).Concat(item.AuditTrail.OrderByDescending(entry => entry.Time).Take(20).Select(entry => entry.DisplayText)).ToArray();
        DecisionConsensus consensus = CalculateDecisionConsensus(item);
        _decisionConsensusText.Text = consensus.StatusText;
        _decisionConsensusText.Foreground = consensus.HasMajority
            ? new SolidColorBrush(Color.FromRgb(73, 214, 137))
            : consensus.IsTie || consensus.HasDifferentVotes ? (Brush)FindResource("Warn") : (Brush)FindResource("Muted");
    }

    /// <summary>
    /// Counts room participants whose role is a steward, but never fewer than one, so a room
    /// without stewards still yields a usable quorum. Outside a room session the local operator is
    /// the single eligible steward.
    /// </summary>
    private DecisionConsensus CalculateDecisionConsensus(IncidentItem item)
    {
        int eligibleStewards = _room.HasActiveRoomSession
            ? Math.Max(1, _roomParticipants.Values.Count(member => RaceControlRolePolicy.IsSteward(member.Role)))
            : 1;
        return DecisionConsensusPolicy.Calculate(
            (item.Votes ?? []).Select(vote => new DecisionVoteInput(vote.Steward, vote.Decision, vote.Time)),
            eligibleStewards);
    }

    /// <summary>
    /// Freezes the consensus figures and the assessment at finalization time into one record,
    /// stamped in UTC, so later vote changes cannot alter what was recorded.
    /// </summary>
    private static FinalDecisionRecord CreateFinalDecisionRecord(
        DecisionConsensus consensus,
        DecisionFinalizationAssessment assessment,
        string decision,
        string actor,
        string justification) => new()
    {
        FinalizedAt = DateTime.UtcNow,
        FinalizedBy = actor,
        Decision = decision,
        EligibleStewards = consensus.EligibleStewards,
        VotesCast = consensus.VotesCast,
        RequiredVotes = consensus.RequiredVotes,
        LeadingDecision = consensus.LeadingDecision,
        LeadingVotes = consensus.LeadingVotes,
        MajorityMatched = assessment.MajorityMatched,
        LeaderOverride = assessment.LeaderOverride,
        Justification = justification
    };

    /// <summary>
    /// Returns true only when the operator answers Yes. The extra status line is checked in order:
    /// chosen decision equals the majority, then no votes at all, then a blank leading decision
    /// read as a tie, otherwise the leader and the selection differ. Example: votes A, A, B with B
    /// selected show the line naming A as leading and B as selected.
    /// </summary>
    private bool ConfirmFinalDecision(IncidentItem item, string decision)
    {
        DecisionConsensus consensus = CalculateDecisionConsensus(item);
        string statusText = consensus.HasMajority && consensus.LeadingDecision == decision
            ? "Die gewählte Entscheidung entspricht der Mehrheit."
            : consensus.VotesCast == 0
                ? "Es wurde noch keine Stimme abgegeben."
                : string.IsNullOrWhiteSpace(consensus.LeadingDecision)
                    ? "Die Abstimmung hat aktuell einen Gleichstand."
                    : $"Die führende Abstimmung lautet „{consensus.LeadingDecision}“; ausgewählt ist „{decision}“.";
        // Votes are listed sorted by steward name, one bullet per line.
        string votes = (item.Votes ?? []).Count == 0
            ? "Keine Stimmen"
            : string.Join("\n", (item.Votes ?? []).OrderBy(vote => vote.Steward).Select(vote => "• " + vote.Steward + ": " + vote.Decision));
        return MessageBox.Show(
            ModuleLanguage.Text($"{item.Id} jetzt verbindlich finalisieren?\n\n{consensus.StatusText}\n{statusText}\n\n{votes}\n\nNach der Finalisierung können Stimmen und Untersuchung nicht mehr verändert werden."),
            ModuleLanguage.Text("Entscheidung finalisieren"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// A blank or whitespace actor is recorded as SYSTEM. Each call appends a new entry, with no
    /// duplicate check.
    /// </summary>
    private static void AddAudit(IncidentItem item, string actor, string action, string details = "")
    {
        item.AuditTrail ??= [];
        item.AuditTrail.Add(new IncidentAuditEntry { Actor = string.IsNullOrWhiteSpace(actor) ? "SYSTEM" : actor, Action = action, Details = details });
    }

    /// <summary>
    /// Takes the time from the room message, not the local clock. An entry equal in time, actor,
    /// action and details is skipped, so applying the same message twice leaves one entry.
    /// </summary>
    private static void AddRemoteAudit(IncidentItem item, RoomMessage message, string action, string details)
    {
        item.AuditTrail ??= [];
        string actor = string.IsNullOrWhiteSpace(message.Sender) ? "SYSTEM" : message.Sender;
        DateTime time = message.Time;
        if (item.AuditTrail.Any(entry => entry.Time == time && entry.Actor == actor && entry.Action == action && entry.Details == details))
        {
            return;
        }

        item.AuditTrail.Add(new IncidentAuditEntry { Time = time, Actor = actor, Action = action, Details = details });
    }

    /// <summary>
    /// The event can fire while the control is still loading, before the message box exists, so
    /// nothing is written then.
    /// </summary>
    private void MessageTemplateBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || IRacingMessageBox is null)
        {
            return;
        }

        // Without a selected template the investigation wording is used. Any text not matched
        // below also falls through to the investigation sentence.
        string action = (MessageTemplateBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Untersuchung läuft";
        // With no incident selected, the literal "Vorfall" stands in for the car number.
        string car = (IncidentGrid?.SelectedItem as IncidentItem)?.CarNumber ?? "Vorfall";
        IRacingMessageBox.Text = action == "Verwarnung ausgesprochen"
            ? $"{car}: Die Rennleitung spricht eine Verwarnung aus."
            : action == "Zeitstrafe ausgesprochen"
                ? $"{car}: Die Rennleitung spricht eine Zeitstrafe aus."
                : action == "Durchfahrtsstrafe ausgesprochen"
                    ? $"{car}: Die Rennleitung spricht eine Durchfahrtsstrafe aus."
                    : $"{car}: Der Vorfall wird von der Rennleitung untersucht.";
    }

    /// <summary>
    /// Validation and a Yes/No confirmation both run before anything is sent. The whole handler
    /// goes through ExecuteUiActionAsync under the given action label.
    /// </summary>
    private async void PrepareIRacingMessage_Click(object sender, RoutedEventArgs e)
        => await ExecuteUiActionAsync(async () =>
        {
            if (IncidentGrid.SelectedItem is not IncidentItem item)
            {
                return;
            }

            // On failure, the out text describing what is missing is shown to the operator.
            if (!IRacingMessagePolicy.TryBuildPrivateCommand(item, IRacingMessageBox.Text, out string command, out string required))
            {
                MessageBox.Show(ModuleLanguage.Text(required), ModuleLanguage.Text("Nachricht nicht bereit"));
                return;
            }

            // The preview drops everything up to the first space of the command. If the command
            // has no space, IndexOf gives -1, the slice starts at 0, and the full command is
            // shown.
            if (MessageBox.Show(
                ModuleLanguage.Text($"Private Nachricht jetzt an #{item.CarNumber.TrimStart('#')} senden?\n\n{command[(command.IndexOf(' ') + 1)..]}\n\nDie Nachricht muss anschließend in iRacing sichtbar kontrolliert werden."),
                ModuleLanguage.Text("Private iRacing-Nachricht senden"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            // The button is disabled for the duration of the send to block repeated clicks. The
            // finally re-enables it even if sending throws.
            var sendButton = sender as Button;
            if (sendButton is not null)
            {
                sendButton.IsEnabled = false;
            }

            try
            {
                (bool sent, string message) = await SendPrivateIncidentMessageAsync(item, IRacingMessageBox.Text);
                MessageBox.Show(ModuleLanguage.Text(message), ModuleLanguage.Text(sent ? "Nachricht gesendet" : "Nachricht nicht gesendet"));
            }
            finally
            {
                if (sendButton is not null)
                {
                    sendButton.IsEnabled = true;
                }
            }
        }, "Private Nachricht senden");

    /// <summary>
    /// Validates the text again on its own, so callers other than the click handler get the same
    /// checks.
    /// </summary>
    private async Task<(bool sent, string message)> SendPrivateIncidentMessageAsync(IncidentItem item, string? text)
    {
        if (!IRacingMessagePolicy.TryBuildPrivateCommand(item, text, out string command, out string message))
        {
            return (false, message);
        }

        // The dispatch key marks one incident and command pair as in flight. A second identical
        // send is refused until the finally removes the key, and after that it may be sent again.
        string dispatchKey = IRacingMessagePolicy.CreateDispatchKey(item, command);
        if (!_privateMessageDispatches.Add(dispatchKey))
        {
            return (false, "Diese private Nachricht wird bereits gesendet.");
        }

        try
        {
            // The GUID suffix makes each attempt's operation id distinct even for the same
            // dispatch key.
            string operationId = $"{dispatchKey}:{Guid.NewGuid():N}";
            var commandResult = await SendRaceControlCommandAsync(command, operationId);
            // A failed command returns its result unchanged, with no audit entry, no save and no
            // room message.
            if (!commandResult.Success)
            {
                return commandResult;
            }

            // The audit entry, the save and the room notice follow only a successful send, in that
            // order. If the room send throws, the audit and the save have already happened.
            AddAudit(item, CurrentOperatorName(), "PRIVATE NACHRICHT AN IRACING", command[(command.IndexOf(' ') + 1)..]);
            SaveWorkspace(silent: true);
            await _room.SendAsync(new RoomMessage
            {
                Type = "incident-message",
                Sender = CurrentOperatorName(),
                Text = item.Id + ": private Nachricht an #" + item.CarNumber.TrimStart('#') + " gesendet.",
                Incident = item
            });
            return (true, commandResult.Message + "\n\nBitte kontrolliere die sichtbare Nachricht in iRacing.");
        }
        finally
        {
            _privateMessageDispatches.Remove(dispatchKey);
        }
    }

    /// <summary>
    /// BeginInvoke returns at once and the task is discarded, so all error handling sits inside
    /// ProcessIncidentDetectedAsync.
    /// </summary>
    private void OnIncidentDetected(IncidentItem incident) =>
        // iRacing liefert den Zähleraustritt auf seinem Telemetrie-Thread.
        // Verbindung, Raumnachrichten, Audit, Speicherung und Broadcast dürfen
        // daher keinesfalls blockierend dort ausgeführt werden.
        Dispatcher.BeginInvoke(() => _ = ProcessIncidentDetectedAsync(incident));

    /// <summary>
    /// Resolves an incoming incident in three ways. It is merged into a duplicate, folded into a
    /// related group, or inserted as new at the top of the list, and the resulting record is then
    /// published to the room.
    /// </summary>
    private async Task ProcessIncidentDetectedAsync(IncidentItem incident)
    {
        try
        {
            AddAudit(incident, "iRacing Live", "ERKANNT", incident.ConfidenceText + " · " + incident.Evidence);
            // The duplicate check runs before grouping, so an incident matching both is treated as
            // a duplicate.
            IncidentItem? existing = _state.Incidents.FirstOrDefault(existing => IncidentGroupingPolicy.IsDuplicate(existing, incident));
            if (existing is not null)
            {
                // The highest confidence is kept. Evidence texts are joined with blanks removed
                // and identical strings kept once, e.g. "A" and "A" give "A", while "A" and "B"
                // give "A · B".
                existing.Confidence = Math.Max(existing.Confidence, incident.Confidence);
                existing.Evidence = string.Join(" · ", new[] { existing.Evidence, incident.Evidence }
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Distinct(StringComparer.Ordinal));
                EnsureIncidentParticipants(existing);
                EnsureIncidentParticipants(incident);
                foreach (IncidentParticipant participant in incident.Participants)
                {
                    // A participant counts as new only if neither its CarIdx nor its CarNumber
                    // matches an existing one.
                    if (!existing.Participants.Any(existing => existing.CarIdx == participant.CarIdx || existing.CarNumber == participant.CarNumber))
                    {
                        existing.Participants.Add(participant);
                    }
                }

                AddAudit(existing, "iRacing Live", "DUPLIKAT ZUSAMMENGEFÜHRT", incident.Evidence);
                // The duplicate path refreshes the view and saves, but leaves the list order and
                // the incident count unchanged.
                _incidentView?.Refresh();
                SaveWorkspace(silent: true);
                // Republishing sends the merged record, so room members receive the combined
                // evidence and participants.
                await PublishDetectedIncidentAsync(existing);
                return;
            }
            IncidentItem? related = _state.Incidents.FirstOrDefault(existing => IncidentGroupingPolicy.CanGroup(existing, incident));
            if (related is not null)
            {
                // iRacing meldet einen typischen Mehrfahrzeugunfall als mehrere kurze Kontakte.
                // Diese gehören in dieselbe Entscheidung, nicht in mehrere konkurrierende Akten.
                EnsureIncidentParticipants(related);
                EnsureIncidentParticipants(incident);
                foreach (IncidentParticipant participant in incident.Participants)
                {
                    if (!related.Participants.Any(existing => existing.CarIdx == participant.CarIdx || existing.CarNumber == participant.CarNumber))
                    {
                        related.Participants.Add(participant);
                    }
                }

                // Cars and drivers are rebuilt from all participants, skipping blanks and
                // case-insensitive repeats. Example: participants 12 and 7 give "#12 / #7".
                related.Cars = string.Join(" / ", related.Participants.Where(participant => !string.IsNullOrWhiteSpace(participant.CarNumber)).Select(participant => "#" + participant.CarNumber).Distinct(StringComparer.OrdinalIgnoreCase));
                related.DriverName = string.Join(" / ", related.Participants.Where(participant => !string.IsNullOrWhiteSpace(participant.DriverName)).Select(participant => participant.DriverName).Distinct(StringComparer.OrdinalIgnoreCase));
                // A grouped incident is always relabelled and raised to high severity, whatever
                // the single signals reported.
                related.Type = "Gruppierter Mehrfahrzeug-Vorfall";
                related.Severity = "HOCH";
                related.Confidence = Math.Max(related.Confidence, incident.Confidence);
                // The fixed grouping explanation is put first, ahead of the earlier and the new
                // evidence.
                related.Evidence = string.Join(" · ", new[] { "Zusammenhängende Signale innerhalb von 2,5 Sekunden und 1,2 % Streckendistanz", related.Evidence, incident.Evidence }
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Distinct(StringComparer.Ordinal));
                AddAudit(related, "iRacing Live", "SIGNAL ZUSAMMENGEFÜHRT", incident.Type + " · " + incident.Cars);

                // Removing and reinserting moves the updated group to the top, where new incidents
                // also go.
                _state.Incidents.Remove(related);
                _state.Incidents.Insert(0, related);
                // Reassigning makes the count update and the publish below use the grouped record
                // instead of the incoming one.
                incident = related;
            }
            else
            {
                // New incidents go to index 0, so the list stays newest first.
                _state.Incidents.Insert(0, incident);
            }

            UpdateIncidentCount();
            await PublishDetectedIncidentAsync(incident);
        }
        catch (Exception ex)
        {
            // Errors are reported in the activity feed and logged under a fresh unique key instead
            // of being rethrown, because nothing awaits this task.
            AddActivity("VORFALLVERARBEITUNG FEHLERHAFT · " + ex.Message);
            RecordRaceControlLog($"incident-error:{Guid.NewGuid():N}", "SYSTEM", "FEHLER", "Vorfall " + incident.Id + ": " + ex.Message);
        }
    }

    /// <summary>
    /// On success the incident leaves the pending map. An InvalidOperationException during an
    /// active room session instead stores it under its id, replacing any older copy. Outside a
    /// session, or for other exceptions, the error reaches the caller.
    /// </summary>
    private async Task PublishDetectedIncidentAsync(IncidentItem incident)
    {
        try
        {
            await _room.SendAsync(new RoomMessage { Type = "incident", Sender = "iRacing Live", Text = incident.Type + ": " + incident.Cars, Incident = incident });
            _pendingDetectedIncidents.Remove(incident.Id);
        }
        catch (InvalidOperationException) when (_room.HasActiveRoomSession)
        {
            _pendingDetectedIncidents[incident.Id] = incident;
            // The pending-sync audit entry is written only once, however many publish attempts
            // fail.
            if (!(incident.AuditTrail ?? []).Any(entry => entry.Action == "SYNCHRONISIERUNG AUSSTEHEND"))
            {
                AddAudit(incident, "SYSTEM", "SYNCHRONISIERUNG AUSSTEHEND", "Internetraum wird neu verbunden");
            }

            SaveWorkspace(silent: true);
            AddActivity(incident.Id + " wird nach der Raum-Wiederverbindung synchronisiert");
        }
    }

    /// <summary>
    /// Only stores the snapshot atomically, overwriting one not yet applied, so just the newest
    /// survives for the UI thread.
    /// </summary>
    private void OnRaceSnapshot(RaceControlSnapshot snapshot)
        => System.Threading.Interlocked.Exchange(ref _pendingRaceSnapshot, snapshot);

    /// <summary>
    /// Flag incidents are derived only without a room session or on the iRacing host. Room members
    /// viewing relayed snapshots therefore do not raise their own.
    /// </summary>
    private void ApplyRaceSnapshot(RaceControlSnapshot snapshot)
    {
        if (!_room.HasActiveRoomSession || _room.IsIRacingHost)
        {
            IncidentItem? flagIncident = RaceSessionEventPolicy.FlagChange(_lastRaceSnapshot, snapshot);
            if (flagIncident is not null)
            {
                OnIncidentDetected(flagIncident);
            }
        }

        // Computed before _lastRaceSnapshot is replaced. On the first snapshot the previous name
        // is null, so the map loads unless the new track name is null too.
        bool trackChanged = _lastRaceSnapshot?.TrackName != snapshot.TrackName || _lastRaceSnapshot?.TrackMapKey != snapshot.TrackMapKey;
        // A session or map change is logged only when an earlier snapshot exists. It clears the
        // selected incident so no incident from the old session stays selected.
        if (_lastRaceSnapshot is not null && (_lastRaceSnapshot.SessionNumber != snapshot.SessionNumber || _lastRaceSnapshot.TrackMapKey != snapshot.TrackMapKey))
        {
            string sessionChange = $"{_lastRaceSnapshot.TrackName} / {_lastRaceSnapshot.SessionNumber} → {snapshot.TrackName} / {snapshot.SessionNumber}";
            AddActivity("SESSIONWECHSEL · " + sessionChange);
            RecordAndShareOperationalLog("SESSIONWECHSEL", sessionChange);
            _raceContext.SelectedIncident = null;
            SaveWorkspace(silent: true);
        }
        // The new snapshot becomes the comparison base only after every comparison above has run.
        _lastRaceSnapshot = snapshot;
        _raceContext.UpdateSnapshot(snapshot);
        // The camera list comes from the local iRacing connection, so room members that are not
        // host leave it unchanged.
        if (!_room.HasActiveRoomSession || _room.IsIRacingHost)
        {
            _raceContext.UpdateCameras(_iracing.AvailableCameras);
        }

        // The host publishes its camera catalog on every applied snapshot, through the guarded
        // task queue.
        if (_room.IsIRacingHost)
        {
            QueueGuardedTask(PublishCameraCatalogAsync, "iRacing-Kameras synchronisieren");
        }

        IRacingStatusText.Text = snapshot.IsConnected
            ? _room.HasActiveRoomSession && !_room.IsIRacingHost ? "IRACING · LIVE ÜBER RAUM-HOST" : "IRACING · LIVE"
            : "IRACING · VERBINDUNG VERLOREN";
        IRacingStatusText.Foreground = snapshot.IsConnected
            ? new SolidColorBrush(Color.FromRgb(73, 214, 137))
            : (Brush)FindResource("Warn");
        TrackNameText.Text = snapshot.TrackName;
        // When disconnected, the clock shows the last session time as frozen data.
        SessionClockText.Text = snapshot.IsConnected
            ? $"SESSION {FormatClock(snapshot.SessionTime)} · {snapshot.Cars.Count} FAHRZEUGE"
            : $"DATEN EINGEFROREN BEI {FormatClock(snapshot.SessionTime)} · {snapshot.Cars.Count} FAHRZEUGE";
        // Timing rows are rebuilt only while connected, so the table keeps its last values after a
        // disconnect.
        if (snapshot.IsConnected)
        {
            UpdateLiveTiming(snapshot);
        }

        // Loading another track map resets zoom to 100 % and pan to zero, so the new map is not
        // shown with the old view.
        if (trackChanged)
        {
            _activeTrackMap = _trackMaps.Load(snapshot.TrackMapKey);
            _mapZoom = 1;
            _mapPanX = _mapPanY = 0;
            MapZoomText.Text = "MAUSRAD · ZOOM 100 % · RECHTS ZIEHEN";
        }

        RenderLiveTrackMap();
        RenderLiveOutput(null);
        if (BroadcastView.Visibility == Visibility.Visible)
        {
            RenderAndHook();
        }
        QueueRoomRaceSnapshot(snapshot);
    }

    /// <summary>
    /// Gives one live publish at most every 250 ms and never more than one in flight. The
    /// CompareExchange comes last, so the in-flight flag is taken only when all other checks pass
    /// and the publish that clears it will run. Example: snapshots at 0, 100 and 300 ms send the
    /// first, drop the second and send the third if the first has finished.
    /// </summary>
    private void QueueRoomRaceSnapshot(RaceControlSnapshot snapshot)
    {
        // Rennstandsdaten sind zeitkritisch, belegen aber viele Fahrzeugfelder.
        // Höchstens vier Aktualisierungen pro Sekunde halten die Latenz gering,
        // ohne die Internetverbindung unnötig zu belasten.
        if (!_room.IsConnected || !_room.IsIRacingHost
            || !RaceSnapshotTransportPolicy.IsValid(snapshot)
            || DateTime.UtcNow - _lastRoomSnapshotPublishedUtc < TimeSpan.FromMilliseconds(250)
            || Interlocked.CompareExchange(ref _roomSnapshotPublishInFlight, 1, 0) != 0)
        {
            return;
        }

        // The timestamp is set when the send starts, so a slow send does not make room for a
        // second one.
        _lastRoomSnapshotPublishedUtc = DateTime.UtcNow;
        _ = PublishRoomRaceSnapshotAsync(snapshot);
    }

    /// <summary>
    /// The finally always clears the in-flight flag, so later snapshots can be published whatever
    /// happened to this one.
    /// </summary>
    private async Task PublishRoomRaceSnapshotAsync(RaceControlSnapshot snapshot)
    {
        try
        {
            await _room.SendAsync(new RoomMessage
            {
                Type = "live-race-snapshot",
                RaceSnapshot = snapshot,
                Text = "Live-Telemetrie"
            });
        }
        catch (InvalidOperationException) when (_room.HasActiveRoomSession)
        {
            // Die Rennsituation ist flüchtig; nach der Wiederverbindung muss immer
            // die aktuellste Iteration bereitgestellt werden, nicht eine ältere Warteschlange.
        }
        finally
        {
            Interlocked.Exchange(ref _roomSnapshotPublishInFlight, 0);
        }
    }

    /// <summary>
    /// Only affects room members that are not host and have received at least one remote snapshot.
    /// After more than two seconds without one, the status turns to the warning state once, and the
    /// stale flag keeps it from being set again.
    /// </summary>
    private void UpdateRemoteRaceSnapshotFreshness()
    {
        if (!_room.HasActiveRoomSession || _room.IsIRacingHost
            || _lastRemoteRaceSnapshotUtc == default
            || DateTime.UtcNow - _lastRemoteRaceSnapshotUtc <= TimeSpan.FromSeconds(2)
            || _remoteRaceSnapshotStale)
        {
            return;
        }

        _remoteRaceSnapshotStale = true;
        IRacingStatusText.Text = "IRACING · RAUM-TELEMETRIE UNTERBROCHEN";
        IRacingStatusText.Foreground = (Brush)FindResource("Warn");
        if (_lastRaceSnapshot is not null)
        {
            SessionClockText.Text = $"DATEN EINGEFROREN BEI {FormatClock(_lastRaceSnapshot.SessionTime)} · {_lastRaceSnapshot.Cars.Count} FAHRZEUGE";
        }
    }

    /// <summary>
    /// The rows are cleared and fully rebuilt from each snapshot rather than updated in place.
    /// </summary>
    private void UpdateLiveTiming(RaceControlSnapshot snapshot)
    {
        _raceTimingRows.Clear();
        foreach (TimingRow row in RaceTimingService.BuildRows(snapshot))
        {
            _raceTimingRows.Add(row);
        }
    }

    /// <summary>
    /// Zero or negative times show a dash. Minutes are truncated and not wrapped at an hour, e.g.
    /// 83.456 gives "1:23.456" and 3725 gives "62:05.000".
    /// </summary>
    private static string FormatLapTime(double seconds)
    {
        if (seconds <= 0) return "—";
        TimeSpan t = TimeSpan.FromSeconds(seconds);
        return $"{(int)t.TotalMinutes}:{t.Seconds:00}.{t.Milliseconds:000}";
    }

    private void LiveTrackCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => RenderLiveTrackMap();

    /// <summary>
    /// Each wheel notch scales zoom by 1.16 in or out, clamped to 0.45 to 8. Example: 1 becomes
    /// 1.16, then 1.3456, shown as "135 %". A delta of zero counts as zooming out.
    /// </summary>
    private void LiveTrackCanvas_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        _mapZoom = Math.Clamp(_mapZoom * (e.Delta > 0 ? 1.16 : 1 / 1.16), 0.45, 8);
        MapZoomText.Text = $"MAUSRAD · ZOOM {_mapZoom * 100:0} % · RECHTS ZIEHEN";
        RenderLiveTrackMap();
        e.Handled = true;
    }

    /// <summary>
    /// The pointer and pan offsets at press time are stored as the base for the drag. Capturing the
    /// mouse keeps move events coming when the pointer leaves the canvas.
    /// </summary>
    private void LiveTrackCanvas_MouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _mapPanning = true;
        _mapPanPointerStart = e.GetPosition(LiveTrackCanvas);
        _mapPanStartX = _mapPanX;
        _mapPanStartY = _mapPanY;
        LiveTrackCanvas.CaptureMouse();
        LiveTrackCanvas.Cursor = System.Windows.Input.Cursors.SizeAll;
        e.Handled = true;
    }

    /// <summary>
    /// The offset is the starting pan plus the pointer movement, e.g. a start of 10 and a move from
    /// 100 to 140 give 50. Only the transform of the map layer is replaced, with no full re-render.
    /// </summary>
    private void LiveTrackCanvas_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (!_mapPanning || e.RightButton != System.Windows.Input.MouseButtonState.Pressed) return;
        Point current = e.GetPosition(LiveTrackCanvas);
        _mapPanX = _mapPanStartX + current.X - _mapPanPointerStart.X;
        _mapPanY = _mapPanStartY + current.Y - _mapPanPointerStart.Y;
        if (_trackMapLayer is not null)
        {
            _trackMapLayer.RenderTransform = new System.Windows.Media.TranslateTransform(_mapPanX, _mapPanY);
        }
        e.Handled = true;
    }

    /// <summary>
    /// Ends the drag and releases the capture taken on right-button press. The pan offsets stay as
    /// they were for the next render.
    /// </summary>
    private void LiveTrackCanvas_MouseRightButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _mapPanning = false;
        LiveTrackCanvas.ReleaseMouseCapture();
        LiveTrackCanvas.Cursor = System.Windows.Input.Cursors.Arrow;
        e.Handled = true;
    }
}
