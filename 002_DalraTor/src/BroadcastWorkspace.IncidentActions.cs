/*
 * Handles three operator actions on race incidents: creating a manual incident, assigning one to a
 * steward, and recording the operator's vote. Each action first calls
 * EnsureCollaborativeConnection. It then changes the incident object in place, adds an audit entry
 * and broadcasts the incident through _room as a typed RoomMessage. Assigning and voting stop
 * early, with a message box, when IncidentWorkflowPolicy.CanEditReview rejects the incident or
 * CanChangeIncidentAssignment returns an error. A vote can end in immediate finalization instead
 * of a broadcast.
 */
using Calnevo.Localization;
using System.Windows;
using System.Windows.Controls;

namespace DalraTor;

public partial class BroadcastWorkspace
{
    private async Task AddManualIncidentAsync()
    {
        EnsureCollaborativeConnection();
        var selected = _raceContext.SelectedCar;
        var snapshot = _lastRaceSnapshot;
        // With no selected car, the incident gets lap "LIVE", CarIdx -1 and no participants.
        // Replay time is the session time minus the pre-roll, clamped at zero. For example, a
        // session time of 12.0 with a 30-second pre-roll gives 0.0.
        var incident = new IncidentItem
        {
            Lap = selected?.Lap.ToString() ?? "LIVE",
            Cars = selected is null ? "Auswählen" : selected.Number,
            Type = "Manuelle Prüfung",
            AssignedTo = "Nicht zugewiesen",
            Status = "NEU",
            CarIdx = selected?.CarIdx ?? -1,
            CarNumber = selected?.Number ?? "",
            DriverName = selected?.Driver ?? "",
            SessionNumber = snapshot?.SessionNumber ?? 0,
            SessionTimeSeconds = snapshot?.SessionTime ?? 0.0,
            SessionKey = snapshot?.SessionKey ?? "",
            ReplayTimeSeconds = Math.Max(0.0, (snapshot?.SessionTime ?? 0.0) - _state.ReplayPreRollSeconds),
            LapDistance = selected?.LapDistance ?? 0.0,
            Participants = selected is null ? [] : [new IncidentParticipant
            {
                CarIdx = selected.CarIdx,
                CarNumber = selected.Number,
                DriverName = selected.Driver
            }],
            AuditTrail = [new IncidentAuditEntry { Actor = CurrentOperatorName(), Action = "ERSTELLT", Details = "Manueller Vorfall" }]
        };
        // Inserting at index 0 puts the new incident first in the list, before it is selected in
        // the grid.
        _state.Incidents.Insert(0, incident);
        IncidentGrid.SelectedItem = incident;
        UpdateIncidentCount();
        // The message is sent after the local list and count are updated, so the local view
        // already shows the incident.
        await _room.SendAsync(new RoomMessage { Type = "incident", Sender = OperatorNameBox.Text, Text = $"hat {incident.Id} erstellt", Incident = incident });
    }

    private async Task AssignIncidentAsync()
    {
        EnsureCollaborativeConnection();
        if (IncidentGrid.SelectedItem is not IncidentItem incident) return;
        if (!IncidentWorkflowPolicy.CanEditReview(incident))
        {
            MessageBox.Show(
                ModuleLanguage.Text("Dieser Vorfall ist bereits finalisiert und kann nicht erneut zugewiesen werden."),
                ModuleLanguage.Text("Vorfall abgeschlossen"));
            return;
        }
        // With no selection, the first steward option is used; First() throws when StewardOptions
        // is empty.
        var steward = AssigneeBox.SelectedItem as StewardOption ?? StewardOptions.First();
        // The status is the text of the selected combo box item, or "ZUGEWIESEN" when nothing is
        // selected.
        var status = (ReviewStatusBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "ZUGEWIESEN";
        // This check runs before any field is written, so a rejected assignment leaves the
        // incident unchanged.
        if (!CanChangeIncidentAssignment(incident, steward.ToString(), status, out var assignmentError))
        {
            MessageBox.Show(ModuleLanguage.Text(assignmentError), ModuleLanguage.Text("Zuweisung nicht erlaubt"));
            return;
        }
        incident.AssignedTo = steward.ToString();
        incident.Status = status;
        AddAudit(incident, CurrentOperatorName(), "ZUGEWIESEN", incident.AssignedTo);
        RefreshDecisionHistory(incident);
        await _room.SendAsync(new RoomMessage { Type = "assignment", Sender = OperatorNameBox.Text, Text = $"{incident.Id} wurde {incident.AssignedTo} zugewiesen.", Incident = incident });
    }

    private async Task SaveDecisionAsync()
    {
        EnsureCollaborativeConnection();
        if (IncidentGrid.SelectedItem is not IncidentItem incident) return;
        if (!IncidentWorkflowPolicy.CanEditReview(incident))
        {
            MessageBox.Show(
                ModuleLanguage.Text("Dieser Vorfall ist bereits finalisiert. Stimmen und Notizen können danach nicht mehr verändert werden."),
                ModuleLanguage.Text("Entscheidung abgeschlossen"));
            return;
        }
        var selectedSteward = AssigneeBox.SelectedItem as StewardOption ?? StewardOptions.First();
        // The check uses the fixed status "ABSTIMMUNG", because casting a vote moves the incident
        // into voting.
        if (!CanChangeIncidentAssignment(incident, selectedSteward.ToString(), "ABSTIMMUNG", out var assignmentError))
        {
            MessageBox.Show(ModuleLanguage.Text(assignmentError), ModuleLanguage.Text("Vorfall nicht übernommen"));
            return;
        }
        incident.AssignedTo = selectedSteward.ToString();
        var decision = (DecisionBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Geprüft";
        var steward = CurrentOperatorName();
        var note = LimitText(DecisionNoteBox.Text, 4000);
        incident.Votes ??= [];
        // Any earlier vote with the same StewardId is removed, so each steward keeps at most one
        // vote and voting again replaces it.
        incident.Votes.RemoveAll(v => StewardId(v.Steward) == StewardId(steward));
        var vote = new StewardVote { Steward = steward, Decision = decision, Note = note };
        incident.Votes.Add(vote);
        incident.Notes = note;
        AddAudit(incident, steward, "STIMME", decision);
        // The decision is finalized at once only when there is at most one steward option, no
        // disconnects are pending and CanFinalizeRoomDecision agrees. In that case the vote
        // message below is not sent from here.
        if (StewardOptions.Count <= 1 && _stewardAvailability.PendingDisconnects == 0 && CanFinalizeRoomDecision())
        {
            await FinalizeDecisionAsync(incident, decision, steward, false);
            return;
        }
        // Otherwise the latest vote's decision is stored on the incident and the incident stays in
        // "ABSTIMMUNG".
        incident.Decision = decision;
        incident.Status = "ABSTIMMUNG";
        RefreshDecisionHistory(incident);
        await _room.SendAsync(new RoomMessage { Type = "vote", Sender = steward, Text = $"{incident.Id}: Stimme für {decision}", Incident = incident, Vote = vote });
    }
}
