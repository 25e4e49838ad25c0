/*
 * Handles collaboration traffic for a shared race-control room, with each member's copy of the
 * incident list updated from the same messages. Incoming room messages are moved onto the UI
 * dispatcher and then sent by type to roster updates, snapshot intake, remote command handling,
 * race data and incident merges. ApplyIncomingIncidentUpdate folds one incoming incident into the
 * local copy using revision and status checks, so stale or out-of-order messages don't overwrite
 * newer state. The room owner also puts incidents back in the queue when their assigned steward is
 * gone, either right away after a role change or once a disconnect grace period runs out.
 */
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace DalraTor;

public partial class BroadcastWorkspace
{
    /// <summary>
    /// Sliding-window limiter: each sender may issue at most 8 commands in any 10-second span.
    /// Timestamps older than the window are dropped first, and a rejected call is not recorded, so
    /// it does not lengthen the block. Example: eight accepted calls at t=0..7 s make a ninth at
    /// t=8 s return true, and a call at t=10.5 s is accepted once the t=0 entry has aged out.
    /// </summary>
    private bool IsRemoteRateLimited(string? senderId)
    {
        // Null or blank sender ids all share one bucket, so anonymous senders are throttled
        // together.
        var key = string.IsNullOrWhiteSpace(senderId) ? "unbekannt" : senderId;
        if (!_remoteCommandWindows.TryGetValue(key, out var window))
        {
            window = new Queue<DateTime>();
            _remoteCommandWindows[key] = window;
        }
        var threshold = DateTime.UtcNow.AddSeconds(-10);
        while (window.Count > 0 && window.Peek() < threshold)
        {
            window.Dequeue();
        }
        if (window.Count >= 8)
        {
            return true;
        }
        window.Enqueue(DateTime.UtcNow);
        return false;
    }
    /// <summary>
    /// Every branch below is a separate if rather than else-if, so one message can trigger several
    /// handlers, for example a replay-evidence message that also carries an Incident.
    /// </summary>
    private void OnRoomMessage(RoomMessage message)
    {
        // BeginInvoke queues the work on the UI thread without blocking the network receiver, so
        // all roster, list and incident changes happen on that thread in arrival order.
        Dispatcher.BeginInvoke(() =>
        {
            if (message.Type == "presence" && message.Members is not null)
            {
                // Observe must run before _roomParticipants is cleared, because it compares the
                // previous roster with the new member list to sort members into protected
                // disconnects, reconnects and immediate releases.
                var availability = _stewardAvailability.Observe(
                    _roomParticipants.Values,
                    message.Members,
                    DateTimeOffset.UtcNow);

                _roomParticipants.Clear();
                StewardOptions.Clear();
                foreach (var member in message.Members)
                {
                    _roomParticipants[member.Id] = member;
                }

                // Sync the role combo box with the role the server reports for this client,
                // matched case-insensitively against the item text; an unknown role leaves the
                // selection unchanged.
                var localMember = message.Members.FirstOrDefault(member => member.Id == _room.LocalParticipantId);
                if (localMember is not null)
                {
                    var roleItem = RoleBox.Items.OfType<ComboBoxItem>()
                        .FirstOrDefault(item => string.Equals(item.Content?.ToString(), localMember.Role, StringComparison.OrdinalIgnoreCase));
                    if (roleItem is not null)
                    {
                        RoleBox.SelectedItem = roleItem;
                    }
                }

                // The selection is remembered by id because ItemsSource is replaced with new
                // objects; if the selected member has left, the member editor popup is closed so
                // it does not keep editing someone who is gone.
                var selectedMemberId = (_roomMemberBox.SelectedItem as RoomParticipant)?.Id;
                // Owners come first, then members in name order; the same array feeds both the
                // roster list and the member box so they stay in step.
                var sortedMembers = _roomParticipants.Values
                    .OrderByDescending(member => member.IsOwner)
                    .ThenBy(member => member.Name)
                    .ToArray();
                if (selectedMemberId is not null &&
                    !sortedMembers.Any(member => member.Id == selectedMemberId))
                {
                    MemberEditorPopup.IsOpen = false;
                }

                RoomRosterList.ItemsSource = sortedMembers;
                _roomMemberBox.ItemsSource = sortedMembers;
                _roomMemberBox.SelectedItem = sortedMembers.FirstOrDefault(member => member.Id == selectedMemberId);
                RefreshRoomPresentation();
                // When the previous selection could not be restored, fall back to the first member
                // so the box is never left empty while it has items.
                if (_roomMemberBox.Items.Count > 0 && _roomMemberBox.SelectedIndex < 0)
                {
                    _roomMemberBox.SelectedIndex = 0;
                }
                foreach (var member in message.Members.Where(member => RaceControlRolePolicy.IsSteward(member.Role)))
                {
                    StewardOptions.Add(new StewardOption { Name = member.Name, Role = member.Role, UserId = member.Id });
                }
                // With no steward-role member present, the local operator is offered as the sole
                // race commission, so StewardOptions always has at least one entry after a
                // presence update.
                if (StewardOptions.Count == 0)
                {
                    StewardOptions.Add(new StewardOption { Name = OperatorNameBox.Text.Trim(), Role = "Alleinige Rennkommission" });
                }

                foreach (var member in availability.ProtectedDisconnects)
                {
                    AddActivity($"VERBINDUNGSPAUSE · {member.Name} · Zuweisungen bleiben 35 s geschützt");
                }
                foreach (var member in availability.Reconnected)
                {
                    AddActivity($"WIEDERVERBUNDEN · {member.Name} · Zuweisungen bleiben erhalten");
                }

                // Only the owner re-queues released assignments and broadcasts the authoritative
                // room state, so these writes come from one member per room.
                if (_room.IsOwner && availability.ImmediateReleases.Count > 0)
                {
                    QueueGuardedTask(
                        () => RequeueUnavailableAssignmentsAsync(availability.ImmediateReleases),
                        "Vorfälle nach Rollenwechsel neu zuweisen");
                }
                if (_room.IsOwner)
                {
                    QueueGuardedTask(SendRoomStateSnapshotAsync, "Raumzustand synchronisieren");
                }
                if (_room.IsIRacingHost)
                {
                    QueueGuardedTask(PublishCameraCatalogAsync, "iRacing-Kameras synchronisieren");
                }
            }
            // Snapshots are accepted only from the owner and never applied by the owner itself, so
            // the owner's state can't be overwritten by an echo.
            if (message.Type == "state-snapshot" && message.SenderIsOwner && !_room.IsOwner &&
                message.IncidentSnapshot is not null)
            {
                ApplyRoomStateSnapshot(message);
            }
            if (message.Type == "state-snapshot-chunk" && message.SenderIsOwner && !_room.IsOwner &&
                message.IncidentSnapshot is not null)
            {
                ReceiveRoomStateSnapshotChunk(message);
            }
            if (message.Type == "admin-command-request")
            {
                QueueGuardedTask(
                    () => HandleRemoteAdminCommandAsync(message),
                    "Fernbefehl beantworten");
            }
            if (message.Type == "replay-command-request")
            {
                QueueGuardedTask(
                    () => HandleRemoteReplayCommandAsync(message),
                    "Replay-Befehl beantworten");
            }
            if (message.Type == "camera-catalog" && message.SenderIsIRacingHost && message.Cameras is not null)
            {
                _raceContext.UpdateCameras(message.Cameras);
            }
            // Only non-host members accept race snapshots from the iRacing host, and only if they
            // pass transport validation. Getting one resets the staleness flag and timestamp.
            if (message.Type == "live-race-snapshot" && message.SenderIsIRacingHost && !_room.IsIRacingHost &&
                RaceSnapshotTransportPolicy.IsValid(message.RaceSnapshot))
            {
                _lastRemoteRaceSnapshotUtc = DateTime.UtcNow;
                _remoteRaceSnapshotStale = false;
                // The newest snapshot is stored by atomic exchange, replacing any one still
                // pending, so only the latest survives.
                Interlocked.Exchange(ref _pendingRaceSnapshot, message.RaceSnapshot);
            }
            if (message.Type == "driver-note" && message.DriverNote is not null)
            {
                _raceContext.ApplyDriverNote(message.DriverNote);
            }
            if (message.Type == "driver-notes-snapshot" && message.SenderIsOwner && message.DriverNotes is not null)
            {
                ReceiveDriverNotesSnapshotChunk(message);
            }
            // Command results are accepted only from the iRacing host or SYSTEM and only for a
            // request id that is still pending. TrySetResult ignores repeats, and a null Success
            // counts as failure.
            if ((message.Type == "admin-command-result" || message.Type == "replay-command-result") &&
                (message.SenderIsIRacingHost || message.Sender == "SYSTEM") &&
                !string.IsNullOrWhiteSpace(message.RequestId) &&
                _pendingRemoteCommands.TryGetValue(message.RequestId, out var remoteCommand))
            {
                remoteCommand.TrySetResult((message.Success == true, message.Text));
            }
            if (message.Type == "driver-selection")
            {
                // The flag is raised only while these two selections are assigned, and finally
                // clears it even if a setter throws.
                _applyingRemoteSelection = true;
                try
                {
                    // Blank ids leave the current selection alone; an id that matches nothing sets
                    // the selection to null.
                    if (!string.IsNullOrWhiteSpace(message.IncidentId))
                    {
                        _raceContext.SelectedIncident = _state.Incidents.FirstOrDefault(item => item.Id == message.IncidentId);
                    }
                    if (!string.IsNullOrWhiteSpace(message.CarNumber))
                    {
                        _raceContext.SelectedCar = _raceContext.Cars.FirstOrDefault(c => c.Number == message.CarNumber);
                    }
                }
                finally
                {
                    _applyingRemoteSelection = false;
                }
            }
            if (message.Type == "command-audit" && !string.IsNullOrWhiteSpace(message.RequestId))
            {
                // Only an explicit Success == false is logged as an error; a null Success is
                // logged as a normal command entry.
                RecordRaceControlLog(message.RequestId, message.Sender, message.Success == false ? "IRACING-BEFEHL FEHLER" : "IRACING-BEFEHL", message.Success == false ? $"{message.Command} · {message.Text}" : message.Command);
            }
            if (message.Type == "replay-audit" && !string.IsNullOrWhiteSpace(message.RequestId))
            {
                RecordRaceControlLog(message.RequestId, message.Sender, message.Success == false ? "REPLAY FEHLER" : "REPLAY", message.Success == false ? $"{message.Command} · {message.Text}" : message.Command);
            }
            if (message.Type == "operational-audit" && message.SenderIsIRacingHost &&
                !string.IsNullOrWhiteSpace(message.RequestId))
            {
                // The operational status text picks the category: SESSIONWECHSEL (any casing) gets
                // its own label, and everything else is logged as a general iRacing status.
                RecordRaceControlLog(message.RequestId, message.Sender,
                    message.Text.Equals("SESSIONWECHSEL", StringComparison.OrdinalIgnoreCase) ? "SESSIONWECHSEL" : "IRACING-STATUS",
                    OperationalStatusLogPolicy.Normalize(message.Command));
            }

            if (message.Type == "chat")
            {
                ChatList.Items.Add($"{message.Time:HH:mm}  {message.Sender.ToUpperInvariant()}  {message.Text}");
            }
            else if (message.Incident is not null)
            {
                var existing = _state.Incidents.FirstOrDefault(i => i.Id == message.Incident.Id);
                if (existing is null && message.Type == "incident")
                {
                    // New incidents go at index 0, keeping the list newest first.
                    _state.Incidents.Insert(0, message.Incident);
                }
                else if (existing is not null)
                {
                    ApplyIncomingIncidentUpdate(existing, message.Incident, message);
                }
                // When the changed incident is the one open in the investigation view, its detail
                // panes are redrawn.
                if (existing is not null && _raceContext.SelectedIncident?.Id == existing.Id)
                {
                    RefreshInvestigation(existing);
                    RefreshDecisionHistory(existing);
                }
                // Replay evidence is saved to disk at once rather than waiting for a later save.
                if (existing is not null && message.Type == "replay-evidence")
                {
                    SaveWorkspace(true);
                }
                UpdateIncidentCount();
            }
            // Race snapshots stay out of the activity list; every other message, chat included, is
            // added to it.
            if (message.Type != "live-race-snapshot")
            {
                AddActivity($"{message.Sender}: {message.Text}");
            }
        });
    }
    /// <summary>
    /// Applies observed incident data without allowing freshly inserted collections
    /// to discard local evidence or supervisory metadata.
    /// </summary>
    public static void ApplyIncomingIncidentUpdate(IncidentItem target, IncidentItem incoming, RoomMessage message)
    {
        // A closed incident (GESCHLOSSEN or ENTSCHIEDEN) ignores detection, assignment, vote,
        // note, participant and evidence updates, but decision, penalty and incident-message
        // updates still go through their own checks.
        var closed = target.Status is "GESCHLOSSEN" or "ENTSCHIEDEN";
        switch (message.Type)
        {
            case "incident":
                if (closed)
                {
                    break;
                }
                // Confidence is clamped to 0..100, so an incoming 130 is stored as 100 and -5 as
                // 0. Evidence is replaced outright, while participants are only added.
                target.Confidence = Math.Clamp(incoming.Confidence, 0, 100);
                target.Evidence = incoming.Evidence;
                target.Participants ??= [];
                foreach (var participant in incoming.Participants ?? [])
                {
                    // A participant counts as already present only when both CarIdx and CarNumber
                    // match.
                    if (!target.Participants.Any(current =>
                            current.CarIdx == participant.CarIdx &&
                            current.CarNumber == participant.CarNumber))
                    {
                        target.Participants.Add(participant);
                    }
                }
                break;

            case "assignment":
            {
                // The concurrency policy decides whether this review update is current enough to
                // apply.
                if (closed || !IncidentConcurrencyPolicy.ShouldApplyReview(target, incoming))
                {
                    break;
                }
                var changed = target.AssignedTo != incoming.AssignedTo ||
                              !target.Status.Equals(incoming.Status, StringComparison.OrdinalIgnoreCase);
                target.AssignedTo = incoming.AssignedTo;
                // Status is limited to a fixed set, compared case-insensitively and stored in
                // upper case: "prüfung" becomes "PRÜFUNG", while any other value, such as
                // "ABSTIMMUNG", falls back to "ZUGEWIESEN".
                target.Status = new[] { "NEU", "ZUGEWIESEN", "PRÜFUNG", "RÜCKFRAGE", "ENTSCHEIDEN" }
                    .Contains(incoming.Status, StringComparer.OrdinalIgnoreCase)
                        ? incoming.Status.ToUpperInvariant()
                        : "ZUGEWIESEN";
                // Taking the maximum means ReviewRevision never goes backwards, even when an older
                // revision is applied.
                target.ReviewRevision = Math.Max(target.ReviewRevision, incoming.ReviewRevision);
                if (changed)
                {
                    AddRemoteAudit(target, message, "ZUGEWIESEN", target.AssignedTo);
                }
                break;
            }

            case "vote":
            {
                if (closed)
                {
                    break;
                }
                // The vote sent with the message comes first; failing that, the incident's newest
                // vote by Time is used. With neither, nothing changes.
                var vote = message.Vote ??
                           (incoming.Votes ?? [])
                               .OrderByDescending(vote => vote.Time)
                               .FirstOrDefault();
                if (vote is null)
                {
                    break;
                }
                target.Votes ??= [];
                // Votes are keyed by the message sender, not by the Steward field in the payload,
                // and any earlier vote from that sender (any casing) is replaced, so each steward
                // has at most one vote.
                target.Votes.RemoveAll(item => item.Steward.Equals(message.Sender, StringComparison.OrdinalIgnoreCase));
                target.Votes.Add(new StewardVote
                {
                    Steward = message.Sender,
                    Decision = vote.Decision,
                    Note = vote.Note,
                    Time = vote.Time == default ? message.Time : vote.Time
                });
                target.Status = "ABSTIMMUNG";
                AddRemoteAudit(target, message, "STIMME", vote.Decision);
                break;
            }

            case "decision":
            {
                // Decisions are not blocked by the closed check; only the concurrency policy can
                // reject them, so a later decision can revise a closed incident.
                if (!IncidentConcurrencyPolicy.ShouldApplyDecision(target, incoming))
                {
                    break;
                }
                var changed = target.Decision != incoming.Decision ||
                              target.Status != incoming.Status ||
                              target.FinalizedBy != incoming.FinalizedBy;
                target.AssignedTo = incoming.AssignedTo;
                // Any status other than GESCHLOSSEN or ENTSCHIEDEN is stored as ENTSCHIEDEN, so an
                // applied decision always leaves the incident closed.
                target.Status = incoming.Status is "GESCHLOSSEN" or "ENTSCHIEDEN"
                    ? incoming.Status
                    : "ENTSCHIEDEN";
                target.Decision = incoming.Decision;
                target.Notes = incoming.Notes;
                target.FinalizedBy = string.IsNullOrWhiteSpace(incoming.FinalizedBy) ? message.Sender : incoming.FinalizedBy;
                target.FinalDecision = incoming.FinalDecision;
                // The vote list is replaced with a copy of the incoming votes instead of being
                // merged.
                target.Votes = (incoming.Votes ?? []).ToList();
                target.DecisionRevision = Math.Max(target.DecisionRevision, incoming.DecisionRevision);
                target.ReviewRevision = Math.Max(target.ReviewRevision, incoming.ReviewRevision);
                if (changed)
                {
                    AddRemoteAudit(target, message, "FINALISIERT", target.Decision);
                }
                break;
            }

            case "penalty-dispatch-state":
                // Dispatch state needs a strictly newer revision and is frozen once the penalty is
                // applied. Example: a target at revision 3 ignores an incoming 3 and accepts a 4.
                if (incoming.PenaltyDispatchRevision <= target.PenaltyDispatchRevision ||
                    target.PenaltyApplied)
                {
                    break;
                }
                target.PenaltyDispatchPending = incoming.PenaltyDispatchPending;
                target.PenaltyDispatchRequestId = incoming.PenaltyDispatchRequestId;
                target.PenaltyDispatchState = incoming.PenaltyDispatchState;
                target.PenaltyDispatchStartedAt = incoming.PenaltyDispatchStartedAt;
                target.PenaltyDispatchBy = incoming.PenaltyDispatchBy;
                target.PenaltyDispatchRevision = incoming.PenaltyDispatchRevision;
                target.PenaltyCommand = incoming.PenaltyCommand;
                target.PenaltyStatus = incoming.PenaltyStatus;
                AddRemoteAudit(target, message, "STRAFVERSANDSTATUS", target.PenaltyDispatchState);
                break;

            case "penalty-applied":
                // Normally a newer PenaltyRevision is required. The one exception is a target at
                // revision 0 that is not yet applied receiving an applied penalty, which is
                // accepted even at revision 0, so the first application isn't lost when revisions
                // were never set.
                if (incoming.PenaltyRevision <= target.PenaltyRevision &&
                    (target.PenaltyRevision != 0 || target.PenaltyApplied || !incoming.PenaltyApplied))
                {
                    break;
                }
                target.PenaltyApplied = incoming.PenaltyApplied;
                target.PenaltyCommand = incoming.PenaltyCommand;
                target.PenaltyAppliedAt = incoming.PenaltyAppliedAt;
                target.PenaltyStatus = incoming.PenaltyStatus;
                // A new application clears any earlier confirmation, which has to be confirmed
                // again for this command.
                target.PenaltyConfirmedBy = "";
                target.PenaltyConfirmedAt = null;
                target.PenaltyRevision = Math.Max(target.PenaltyRevision, incoming.PenaltyRevision);
                CopyPenaltyDispatchState(target, incoming);
                // The car number is only filled in when missing locally and the incoming value is
                // all digits; an existing number is never overwritten.
                if (string.IsNullOrWhiteSpace(target.CarNumber) &&
                    incoming.CarNumber.All(char.IsDigit))
                {
                    target.CarNumber = incoming.CarNumber;
                }
                AddRemoteAudit(target, message, "AN IRACING GESENDET", target.PenaltyCommand);
                break;

            case "penalty-confirmed":
                // As with application, a newer revision is required, except that a target at
                // revision 0 that is already applied accepts a confirmation that names who
                // confirmed it.
                if (incoming.PenaltyRevision <= target.PenaltyRevision &&
                    (target.PenaltyRevision != 0 || !target.PenaltyApplied || string.IsNullOrWhiteSpace(incoming.PenaltyConfirmedBy)))
                {
                    break;
                }
                target.PenaltyApplied = incoming.PenaltyApplied;
                target.PenaltyCommand = incoming.PenaltyCommand;
                target.PenaltyAppliedAt = incoming.PenaltyAppliedAt;
                target.PenaltyConfirmedBy = string.IsNullOrWhiteSpace(incoming.PenaltyConfirmedBy)
                    ? message.Sender
                    : incoming.PenaltyConfirmedBy;
                // Missing confirmer or time fall back to the message sender and message time.
                target.PenaltyConfirmedAt = incoming.PenaltyConfirmedAt ?? message.Time;
                target.PenaltyStatus = incoming.PenaltyStatus;
                target.PenaltyRevision = Math.Max(target.PenaltyRevision, incoming.PenaltyRevision);
                CopyPenaltyDispatchState(target, incoming);
                AddRemoteAudit(target, message, "IRACING-ANNAHME BESTÄTIGT", target.PenaltyCommand);
                break;

            // Private messages are only audited; incident fields are untouched and closed
            // incidents are not excluded.
            case "incident-message":
                AddRemoteAudit(target, message, "PRIVATE NACHRICHT AN IRACING", message.Text);
                break;

            case "investigation-note":
            {
                if (closed || message.InvestigationNote is null)
                {
                    break;
                }
                target.InvestigationNotes ??= [];
                // Notes are deduplicated by Id, so a resent note is neither added nor audited
                // twice.
                if (!target.InvestigationNotes.Any(note => note.Id == message.InvestigationNote.Id))
                {
                    target.InvestigationNotes.Add(message.InvestigationNote);
                    AddRemoteAudit(target, message, "UNTERSUCHUNGSNOTIZ", message.InvestigationNote.Text);
                }
                break;
            }
            case "investigation-participant":
            {
                if (closed || message.IncidentParticipant is null)
                {
                    break;
                }
                target.Participants ??= [];
                // Unlike the detection merge above, a match on either CarIdx or CarNumber alone
                // counts as a duplicate here.
                if (!target.Participants.Any(participant =>
                        participant.CarIdx == message.IncidentParticipant.CarIdx ||
                        participant.CarNumber == message.IncidentParticipant.CarNumber))
                {
                    target.Participants.Add(message.IncidentParticipant);
                    AddRemoteAudit(target, message, "BETEILIGTEN HINZUGEFÜGT", message.IncidentParticipant.DisplayName);
                }
                break;
            }
            case "replay-evidence":
                if (!closed && message.ReplayEvidence is not null)
                {
                    target.ReplayEvidence ??= [];
                    // Evidence is deduplicated by Id; the audit text shows the replay clock, car
                    // number and camera of the checkpoint.
                    if (!target.ReplayEvidence.Any(evidence => evidence.Id == message.ReplayEvidence.Id))
                    {
                        target.ReplayEvidence.Add(message.ReplayEvidence);
                        AddRemoteAudit(
                            target,
                            message,
                            "REPLAY-PRÜFPUNKT",
                            $"Replay {FormatClock(message.ReplayEvidence.RequestedReplayTimeSeconds)} · #{message.ReplayEvidence.CarNumber} · {message.ReplayEvidence.CameraName}");
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Copies every dispatch field as sent, except the revision, which only moves forward through
    /// Math.Max.
    /// </summary>
    private static void CopyPenaltyDispatchState(IncidentItem target, IncidentItem incoming)
    {
        target.PenaltyDispatchPending = incoming.PenaltyDispatchPending;
        target.PenaltyDispatchRequestId = incoming.PenaltyDispatchRequestId;
        target.PenaltyDispatchState = incoming.PenaltyDispatchState;
        target.PenaltyDispatchStartedAt = incoming.PenaltyDispatchStartedAt;
        target.PenaltyDispatchBy = incoming.PenaltyDispatchBy;
        target.PenaltyDispatchRevision = Math.Max(target.PenaltyDispatchRevision, incoming.PenaltyDispatchRevision);
    }

    /// <summary>
    /// Merges four collections as unions: participants by CarIdx and CarNumber together, votes by
    /// steward name ignoring case, audit entries by all four fields, and replay evidence by Id.
    /// Nothing is ever removed.
    /// </summary>
    private static void MergeIncidentCollections(IncidentItem target, IncidentItem incoming)
    {
        target.Participants ??= [];
        foreach (var participant in incoming.Participants ?? [])
        {
            if (!target.Participants.Any(current =>
                    current.CarIdx == participant.CarIdx &&
                    current.CarNumber == participant.CarNumber))
            {
                target.Participants.Add(participant);
            }
        }

        target.Votes ??= [];
        foreach (var vote in incoming.Votes ?? [])
        {
            var existing = target.Votes.FirstOrDefault(item =>
                item.Steward.Equals(vote.Steward, StringComparison.OrdinalIgnoreCase));
            if (existing is null)
            {
                target.Votes.Add(vote);
            }
            else if (vote.Time >= existing.Time)
            {
                existing.Decision = vote.Decision;
                existing.Note = vote.Note;
                existing.Time = vote.Time;
            }
        }

        target.AuditTrail ??= [];
        foreach (var entry in incoming.AuditTrail ?? [])
        {
            if (!target.AuditTrail.Any(current =>
                    current.Time == entry.Time &&
                    current.Actor == entry.Actor &&
                    current.Action == entry.Action &&
                    current.Details == entry.Details))
            {
                target.AuditTrail.Add(entry);
            }
        }

        target.ReplayEvidence ??= [];
        foreach (var evidence in incoming.ReplayEvidence ?? [])
        {
            if (!target.ReplayEvidence.Any(current => current.Id == evidence.Id))
            {
                target.ReplayEvidence.Add(evidence);
            }
        }
    }

    /// <summary>
    /// Returns every open incident assigned to each unavailable member to the queue and sends each
    /// change as an assignment message. The workspace is saved only once, at the end.
    /// </summary>
    private async Task RequeueUnavailableAssignmentsAsync(IEnumerable<RoomParticipant> unavailableMembers)
    {
        foreach (var unavailable in unavailableMembers)
        {
            // ToArray takes the matching set before any incident is changed; closed or decided
            // incidents keep their assignment.
            var releasedCases = _state.Incidents
                .Where(item =>
                    item.Status is not "GESCHLOSSEN" and not "ENTSCHIEDEN" &&
                    StewardAssignmentPolicy.Matches(item.AssignedTo, unavailable.Name))
                .ToArray();
            foreach (var incident in releasedCases)
            {
                incident.AssignedTo = "Nicht zugewiesen";
                incident.Status = "NEU";
                AddAudit(incident, "SYSTEM", "ZURÜCK IN WARTESCHLANGE",
                    $"{unavailable.Name} ist nicht mehr als Rennkommission verfügbar");
                // Sends happen one at a time in order; if one throws, the remaining incidents and
                // the final save are skipped.
                await _room.SendAsync(new RoomMessage
                {
                    Type = "assignment",
                    Sender = OperatorNameBox.Text.Trim(),
                    Text = $"{incident.Id} wurde automatisch zurück in die Warteschlange gelegt.",
                    Incident = incident
                });
            }
        }
        SaveWorkspace(true);
    }

    /// <summary>
    /// Clears the availability tracker along with the roster, so the next presence update is
    /// compared against an empty history, and unbinds both lists.
    /// </summary>
    private void ResetRoomParticipantTracking()
    {
        _stewardAvailability.Clear();
        _roomParticipants.Clear();
        RoomRosterList.ItemsSource = null;
        _roomMemberBox.ItemsSource = null;
    }

    /// <summary>
    /// Runs only on the owner, matching the owner-only immediate releases above. Members whose
    /// protected disconnect has expired are logged and their open assignments re-queued through the
    /// same path as role changes.
    /// </summary>
    private void ProcessExpiredStewardDisconnects()
    {
        if (!_room.IsOwner)
        {
            return;
        }
        var expired = _stewardAvailability.CollectExpired(
            _roomParticipants.Values,
            DateTimeOffset.UtcNow);
        if (expired.Count == 0)
        {
            return;
        }
        foreach (var member in expired)
        {
            AddActivity($"REKO-AUSFALL · {member.Name} · Zuweisungen werden freigegeben");
        }
        QueueGuardedTask(
            () => RequeueUnavailableAssignmentsAsync(expired),
            "Vorfälle nach Verbindungsausfall neu zuweisen");
    }
}
