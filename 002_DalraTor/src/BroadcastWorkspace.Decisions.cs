/*
 * Renders the broadcast background and overlay into a transparent PNG frame, and runs the incident
 * workflow: creating incidents, assigning them, recording votes, finalizing decisions and sending
 * penalties to the race server. Most incident actions follow the same order: read the grid's
 * selected incident, check permissions, change the item, add an audit entry, refresh its history,
 * save the workspace, then send a RoomMessage through _room so other participants get the new
 * state. In a room session, reassignments first reserve a "cas" claim id and send the review
 * revision they started from, so a stale edit can be detected. Penalty sending is a guarded chain:
 * the decision must be finalized, no earlier or unresolved dispatch may exist, and only one
 * dispatch per incident id may run at a time. The command and then the driver notice are sent, and
 * an unclear result has to be settled later through the confirm or release paths.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Calnevo.Localization;

namespace DalraTor;


public partial class BroadcastWorkspace : UserControl
{
    /// <summary>
    /// When the window-capture renderer is installed, it takes over completely. Otherwise a 960x540
    /// capture of the selected screen is taken and becomes both the program background and, if a
    /// browser source server exists, the source of the next served PNG frame.
    /// </summary>
    private void RefreshBroadcastScreen()
    {
        if (_windowCaptureInstalled)
        {
            RenderWindowCaptureOutput(this, EventArgs.Empty);
            return;
        }
        // A hidden view still captures while a browser source server exists, because that server
        // needs fresh frames even when nothing is shown locally. Only shutdown stops both cases.
        if (_shutdownInProgress || ((!IsVisible || BroadcastView.Visibility != Visibility.Visible) && _browserSourceServer is null))
            return;
        _latestBroadcastScreen = _broadcastScreenCapture.Capture(_selectedBroadcastScreen, 960, 540);
        ProgramBackgroundImage.Source = _latestBroadcastScreen;
        // Only a selected screen whose IsTransparent is false counts as a real background. A null
        // selection or a transparent one shows the overlay-only label, and a capture that returned
        // null shows the failure label.
        ScreenPreviewStatusText.Text = _selectedBroadcastScreen?.IsTransparent == false
            ? _latestBroadcastScreen is null
                ? "HINTERGRUND · Aufnahme fehlgeschlagen"
                : $"HINTERGRUND · {_selectedBroadcastScreen.Label}"
            : "HINTERGRUND · Nur Overlay / transparent";
        // The PNG is rebuilt only while both a server and a live scene exist. Otherwise
        // _latestBroadcastFrame keeps its previous bytes.
        if (_browserSourceServer is not null && _liveBroadcastScene is not null)
            _latestBroadcastFrame = RenderBrowserSourceFrame(_liveBroadcastScene);
    }

    /// <summary>
    /// Builds a 960x540 visual tree off screen: an optional screen image underneath and a canvas
    /// with the scene's visible elements on top. It renders the tree into a premultiplied-alpha
    /// bitmap and returns PNG bytes. The transparent brushes keep alpha, so overlay-only output can
    /// be composited over other sources.
    /// </summary>
    private byte[] RenderBrowserSourceFrame(BroadcastScene scene)
    {
        var surface = new Grid { Width = 960, Height = 540, Background = Brushes.Transparent };
        // The captured screen goes under the overlay only when the output option is on and a
        // capture exists. Otherwise every pixel outside the overlay elements stays transparent.
        if (_state.BroadcastOutputIncludesScreen && _latestBroadcastScreen is not null)
        {
            // UniformToFill crops the capture instead of letterboxing it when its aspect ratio
            // differs from 16:9.
            surface.Children.Add(new Image
            {
                Width = 960,
                Height = 540,
                Stretch = Stretch.UniformToFill,
                Source = _latestBroadcastScreen
            });
        }

        var overlay = new Canvas { Width = 960, Height = 540, Background = Brushes.Transparent };
        var theme = BroadcastThemeCatalog.Get(scene.ThemeId);
        // Elements with Visible false are skipped. Each visual is built from the same race
        // snapshot, track map and selected car held by the workspace, so the frame matches the
        // current race data.
        foreach (var element in scene.Elements.Where(element => element.Visible))
        {
            overlay.Children.Add(CreateElementVisual(element, false, theme, _lastRaceSnapshot, _activeTrackMap, _raceContext.SelectedCar));
        }
        surface.Children.Add(overlay);
        // The surface is never attached to a window, so it gets no automatic layout. Without
        // Measure, Arrange and UpdateLayout the children would have no size, and the rendered
        // bitmap would come out empty.
        surface.Measure(new Size(960, 540));
        surface.Arrange(new Rect(0, 0, 960, 540));
        surface.UpdateLayout();
        // At 96 DPI one device-independent unit equals one pixel, so the 960x540 layout fills the
        // 960x540 bitmap exactly.
        var bitmap = new RenderTargetBitmap(960, 540, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(surface);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }
    /// <summary>
    /// Creates a new incident assigned to the first steward option, puts it at the top of the list,
    /// selects it, saves, and announces it to the room with a summary line of id, cars, lap and
    /// description.
    /// </summary>
    private async void NewIncident_Click(object sender, RoutedEventArgs e) => await ExecuteUiActionAsync(async () =>
    {
        var incident = IncidentItem.Create(StewardOptions.First().Name);
        EnsureCollaborativeConnection();
        // The room may hand out a shared incident id. When the reservation returns null, the id
        // generated locally by IncidentItem.Create is kept.
        incident.Id = await _room.ReserveNextIdAsync("incident") ?? incident.Id;
        AddAudit(incident, CurrentOperatorName(), "VORFALL ANGELEGT");
        // Inserting at index 0 keeps the newest incident first in the grid.
        _raceContext.Incidents.Insert(0, incident);
        IncidentGrid.SelectedItem = incident;
        // First expects an option whose displayed name matches the assignee set by Create, and it
        // throws when none matches.
        AssigneeBox.SelectedItem = StewardOptions.First(x =>
            AppIdentity.AreDisplayedNamesMatching(x.Name, incident.AssignedTo));
        UpdateIncidentCount();
        // The workspace is saved before the room message is sent, so the local copy already holds
        // the incident while the send is awaited.
        SaveWorkspace(true);
        await _room.SendAsync(new RoomMessage
        {
            Type = "incident",
            Sender = CurrentOperatorName(),
            Text = $"{incident.Id}: {incident.Cars} · Runde {incident.Lap}. {incident.Description}",
            Incident = incident
        });
    }, "Vorfall anlegen");

    /// <summary>
    /// Copies the selected incident into the race context and the decision panel. A cleared
    /// selection or a non-incident row returns early, so the panel keeps showing the last incident.
    /// </summary>
    private void IncidentGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (IncidentGrid.SelectedItem is not IncidentItem incident) return;
        _raceContext.SelectedIncident = incident;
        SelectedIncidentText.Text = $"{incident.Id} · RUNDE {incident.Lap} · {incident.Type}";
        // Without a driver name the line names the vehicle, for example "Fahrzeug 12 · Session 2
        // bei …". With a name it uses "#12 · name · Session 2 bei …". Confidence and evidence are
        // then appended on a second line.
        SelectedDriverText.Text = string.IsNullOrWhiteSpace(incident.DriverName)
            ? $"Fahrzeug {incident.Cars} · Session {incident.SessionNumber} bei {FormatClock(incident.SessionTimeSeconds)}"
            : $"#{incident.CarNumber} · {incident.DriverName} · Session {incident.SessionNumber} bei {FormatClock(incident.SessionTimeSeconds)}";
        SelectedDriverText.Text += $"\n{incident.ConfidenceText} · {incident.Evidence}";
        // FirstOrDefault leaves the assignee box empty when no option matches the stored assignee,
        // instead of throwing.
        AssigneeBox.SelectedItem = StewardOptions.FirstOrDefault(x =>
            StewardAssignmentPolicy.Matches(incident.AssignedTo, x.Name));
        DecisionNoteBox.Text = incident.Notes;
        RefreshDecisionHistory(incident);
        RefreshInvestigation(incident);
    }

    /// <summary>
    /// Reassigns the selected incident to the person chosen in the assignee box, deriving the new
    /// status from that person's role.
    /// </summary>
    private async void AssignIncident_Click(object sender, RoutedEventArgs e) => await ExecuteUiActionAsync(async () =>
    {
        if (IncidentGrid.SelectedItem is not IncidentItem incident) return;
        EnsureCollaborativeConnection();
        var selected = AssigneeBox.SelectedItem as StewardOption;
        var target = selected?.Name ?? "Freie Zuweisung";
        // A steward target gives InProgress and a leader target gives PendingLeaderDecision. No
        // selection or any other role gives Open, with the target named "Freie Zuweisung".
        var targetStatus = selected?.Role switch
        {
            RaceControlRoles.Steward => IncidentStatus.InProgress,
            RaceControlRoles.Leader => IncidentStatus.PendingLeaderDecision,
            _ => IncidentStatus.Open
        };
        // Permission is checked before a claim id is reserved, so a denied change never consumes a
        // room id or touches the incident.
        if (!CanChangeIncidentAssignment(incident, target, targetStatus, out var denial))
        {
            System.Windows.MessageBox.Show(ModuleLanguage.Text(denial), ModuleLanguage.Text("Zuweisung gesperrt"));
            return;
        }
        string? claimId = null;
        // In a room session the reservation of a "cas" id acts as the claim. A null result means
        // the room did not confirm it, and the method stops without changing anything. Outside a
        // room claimId stays null.
        if (_room.HasActiveRoomSession)
        {
            claimId = await _room.ReserveNextIdAsync("cas");
            if (claimId is null)
            {
                System.Windows.MessageBox.Show(ModuleLanguage.Text(_room.LastDeliveryError is { Length: > 0 } reason
                    ? "Die Zuweisung konnte nicht bestätigt werden: " + reason
                    : "Die Zuweisung konnte nicht bestätigt werden. Bitte Verbindung prüfen und Übernahme erneut versuchen."),
                    ModuleLanguage.Text("Zuweisung nicht bestätigt"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        // The revision is read before the item is changed, so the message carries the revision
        // this edit was based on. With CompareReviewRevision set, the receiver can compare it with
        // its own copy.
        var expectedRevision = incident.ReviewRevision;
        incident.AssignedTo = target;
        incident.LastClaimId = claimId;
        incident.Status = targetStatus;
        // Source records the room name in a session and the local label otherwise.
        incident.Source = _room.HasActiveRoomSession ? RoomIdentityPolicy.Current.RoomName : "Schiedsrichter";
        AddAudit(incident, CurrentOperatorName(), "ZUWEISUNG GEÄNDERT", target);
        RefreshDecisionHistory(incident);
        SaveWorkspace(true);
        await _room.SendAsync(new RoomMessage
        {
            Type = "assignment",
            Sender = CurrentOperatorName(),
            Text = $"{incident.Id}: {target}",
            Incident = incident,
            CompareReviewRevision = true,
            ExpectedReviewRevision = expectedRevision,
            ClaimId = claimId
        });
    }, "Vorfall zuweisen");

    private void IncidentGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => OpenSelectedReplay();

    private void ReplayIncident_Click(object sender, RoutedEventArgs e) => OpenSelectedReplay();

    /// <summary>
    /// Does nothing when the selected row is not an incident. The replay is opened through
    /// RunUiAction under the label "Replay öffnen".
    /// </summary>
    private void OpenSelectedReplay()
    {
        if (IncidentGrid.SelectedItem is IncidentItem incident)
            RunUiAction(() => OpenIncidentReplayAsync(incident), "Replay öffnen");
    }

    /// <summary>
    /// Has two paths. In a room session it records a vote or submits evidence and never finalizes.
    /// Without a session it finalizes directly through FinalizeDecisionAsync, without the
    /// confirmation dialog.
    /// </summary>
    private async void SaveDecision_Click(object sender, RoutedEventArgs e) => await ExecuteUiActionAsync(async () =>
    {
        if (IncidentGrid.SelectedItem is not IncidentItem incident) return;
        EnsureCollaborativeConnection();
        var operatorName = CurrentOperatorName();
        if (_room.HasActiveRoomSession)
        {
            var selectedAssignment = AssigneeBox.SelectedItem as StewardOption;
            // This is true only when the assignee box shows a steward and the incident is already
            // assigned to the current operator, meaning a steward is voting on their own incident.
            var assignedStewardSubmission = selectedAssignment?.Role == RaceControlRoles.Steward
                && StewardAssignmentPolicy.Matches(incident.AssignedTo, operatorName);
            // A decision authority may always submit. Anyone else must be the assigned steward
            // described above.
            if (!CanFinalizeRoomDecision() && !assignedStewardSubmission)
            {
                System.Windows.MessageBox.Show(ModuleLanguage.Text("Eine Reko-Entscheidung darf nur der zugewiesene Reko-Leiter finalisieren oder eine vorher gewählte Reko-Zuweisung mit eigener Einschätzung freigeben."),
                    ModuleLanguage.Text("Entscheidung gesperrt"));
                return;
            }
            var expected = incident.ReviewRevision;
            var targetAssignment = AssigneeBox.SelectedItem as StewardOption;
            // Any role other than steward, including no selection, sends the incident to
            // PendingLeaderDecision.
            var targetStatus = targetAssignment?.Role == RaceControlRoles.Steward
                ? IncidentStatus.InProgress
                : IncidentStatus.PendingLeaderDecision;
            // The target name falls back first to the incident's current assignee for an
            // own-incident vote, then to the operator. For example, an authority with an empty
            // assignee box assigns the incident to themselves.
            var targetName = targetAssignment?.Name
                ?? (assignedStewardSubmission ? incident.AssignedTo : CurrentOperatorName());
            // An assigned steward keeps the current assignment, so the permission check and the
            // claim below are skipped. Every other submission is a reassignment and goes through
            // the same rules as AssignIncident_Click.
            if (!assignedStewardSubmission &&
                !CanChangeIncidentAssignment(incident, targetName, targetStatus, out var denial))
            {
                System.Windows.MessageBox.Show(ModuleLanguage.Text(denial),
                    ModuleLanguage.Text("Zuweisung gesperrt"));
                return;
            }
            string? claimId = null;
            // A failed claim here stops before the vote is recorded, so no record and no audit
            // entry are created.
            if (!assignedStewardSubmission)
            {
                claimId = await _room.ReserveNextIdAsync("cas");
                if (claimId is null)
                {
                    System.Windows.MessageBox.Show(ModuleLanguage.Text(_room.LastDeliveryError is { Length: > 0 } reason
                        ? "Das Beweisstück konnte an den zentralen Raum weitergeleitet werden, aber die Zuweisung ist nicht bestätigt: " + reason
                        : "Das Beweisstück konnte an den zentralen Raum weitergeleitet werden, aber die Zuweisung ist nicht bestätigt. Bitte Verbindung prüfen und erneut vorlegen."),
                        ModuleLanguage.Text("Stellungnahme gesperrt"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                incident.AssignedTo = targetName;
                incident.LastClaimId = claimId;
                incident.Status = targetStatus;
                incident.Source = RoomIdentityPolicy.Current.RoomName;
                AddAudit(incident, operatorName, "RICHTUNG ZUEST\u00C4NDIG ZUGEWIESEN");
            }
            // The record label is built from the decision chosen in the combo box. A room
            // submission only records a vote here and never finalizes.
            var votedDecision = EnglishGermanText.NormalizeVisibleText(DecisionCombo.Text);
            // The record gets a 32-hex-digit id from the "N" Guid format, the note cut to 4000
            // characters and local time. It travels only inside the room message; the incident's
            // own decision fields stay unchanged on this path.
            var record = IncidentDecisionPolicy.CreateRecord(
                Guid.NewGuid().ToString("N"),
                operatorName,
                "Schiedsrichtervotum: " + IncidentDecisionPolicy.LabelFor(votedDecision),
                LimitText(DecisionNoteBox.Text, 4000),
                System.DateTime.Now);
            AddAudit(incident, operatorName, assignedStewardSubmission
                ? "REKO-VOTUM VORGELEGT"
                : "BEWEISST\u00DCCK F\u00DcR LEITUNG VORGELEGT");
            // The note stored on the incident is cut to the same 4000 characters as the record.
            incident.Notes = LimitText(DecisionNoteBox.Text, 4000);
            UpdateIncidentCount();
            RefreshDecisionHistory(incident);
            SaveWorkspace(true);
            await _room.SendAsync(new RoomMessage
            {
                Type = "decision",
                Sender = operatorName,
                Text = (assignedStewardSubmission ? "Reko-Votum: " : "Beweisstück für Leitung: ") + incident.Id + ": " + IncidentDecisionPolicy.LabelFor(votedDecision),
                Incident = incident,
                DecisionRecord = record,
                CompareReviewRevision = true,
                ExpectedReviewRevision = expected,
                ClaimId = claimId
            });
            // Returning here keeps room submissions away from FinalizeDecisionAsync.
            return;
        }
        // Outside a room the operator finalizes directly. Passing false skips
        // ConfirmFinalDecision, because the save button is the confirmation.
        await FinalizeDecisionAsync(incident, EnglishGermanText.NormalizeVisibleText(DecisionCombo.Text), operatorName, false);
    }, "Entscheidung speichern");

    /// <summary>
    /// Unlike the save button, this path uses the default requireConfirmation of true, so
    /// ConfirmFinalDecision is asked.
    /// </summary>
    private Task FinalizeSelectedDecisionAsync() => ExecuteUiActionAsync(async () =>
    {
        if (IncidentGrid.SelectedItem is not IncidentItem incident) return;
        EnsureCollaborativeConnection();
        await FinalizeDecisionAsync(incident, EnglishGermanText.NormalizeVisibleText(DecisionCombo.Text), CurrentOperatorName());
    }, "Entscheidung finalisieren");

    /// <summary>
    /// With no room session this is always true. In a session it needs both a live connection and
    /// the decision-authority flag; either one missing returns false.
    /// </summary>
    private bool CanFinalizeRoomDecision()
        => !_room.HasActiveRoomSession || (_room.IsConnected && _room.IsDecisionAuthority);

    /// <summary>
    /// Without a room session any change is allowed and the reason stays empty. In a session a
    /// disconnected client is refused, and otherwise the local participant's name and role are
    /// checked by IncidentAssignmentPolicy.
    /// </summary>
    private bool CanChangeIncidentAssignment(IncidentItem item, string targetAssignment, string targetStatus, out string reason)
    {
        reason = "";
        if (!_room.HasActiveRoomSession) return true;
        if (!_room.IsConnected)
        {
            reason = "Der Internetraum wird gerade neu verbunden. Die Zuweisung wurde nicht verändert.";
            return false;
        }
        // A participant id not in the dictionary gives null, which skips the policy call and falls
        // through to a denial.
        var participant = _roomParticipants.GetValueOrDefault(_room.LocalParticipantId);
        if (participant is not null && IncidentAssignmentPolicy.CanChange(
                item.AssignedTo, participant.Name, participant.Role,
                _room.IsDecisionAuthority, targetAssignment, targetStatus))
        {
            return true;
        }
        // The denial text depends on whether the participant's role counts as steward. An unknown
        // participant gets whichever text IsSteward returns for a null role.
        reason = RaceControlRolePolicy.IsSteward(participant?.Role)
            ? "Rennkommissionsmitglieder können freie Vorfälle selbst übernehmen und ihre eigenen Vorfälle bearbeiten oder freigeben. Fremde Zuweisungen darf nur der Reko-Leiter ändern."
            : "Die aktuelle Raumrolle darf keine Vorfälle zuweisen oder bearbeiten.";
        return false;
    }

    /// <summary>
    /// Runs a chain of gates: the workflow lock, a valid decision, no steward still reconnecting,
    /// the consensus assessment and, if asked, confirmation. Any failed gate shows a message and
    /// returns before the item is touched, so a refused finalization leaves no partial state.
    /// </summary>
    private async Task FinalizeDecisionAsync(IncidentItem item, string decision, string actor, bool requireConfirmation = true)
    {
        EnsureCollaborativeConnection();
        if (!IncidentWorkflowPolicy.CanFinalize(item))
        {
            System.Windows.MessageBox.Show(ModuleLanguage.Text("Die Entscheidung ist gesperrt, weil der iRacing-Strafvorgang bereits begonnen oder bestätigt wurde."), ModuleLanguage.Text("Entscheidung gesperrt"));
            return;
        }
        if (!DecisionConsensusPolicy.IsAllowedDecision(decision))
        {
            System.Windows.MessageBox.Show(ModuleLanguage.Text("Die gewählte Entscheidung ist nicht gültig."), ModuleLanguage.Text("Entscheidung gesperrt"));
            return;
        }
        // Reconnect grace only matters in a room session. While any steward is still in it,
        // finalizing waits so that a pending vote is not ignored.
        if (_room.HasActiveRoomSession && _stewardAvailability.PendingDisconnects > 0)
        {
            System.Windows.MessageBox.Show(ModuleLanguage.Text("Mindestens ein Reko-Mitglied befindet sich noch in der geschützten Wiederverbindungsphase. Warte mit der Finalisierung, bis die Verbindung wiederhergestellt oder die 35-Sekunden-Frist abgelaufen ist."), ModuleLanguage.Text("Abstimmung vorübergehend geschützt"));
            return;
        }
        var decisionNote = LimitText(DecisionNoteBox.Text, 4000);
        // The consensus is computed from the votes on the item. Assess then judges it together
        // with the chosen decision and the note, and may allow the result as a leader override.
        var consensus = CalculateDecisionConsensus(item);
        var assessment = DecisionFinalizationPolicy.Assess(consensus, decision, decisionNote);
        if (!assessment.Allowed)
        {
            System.Windows.MessageBox.Show(ModuleLanguage.Text(assessment.Reason), ModuleLanguage.Text("Finalisierung nicht möglich"));
            return;
        }
        if (requireConfirmation && !ConfirmFinalDecision(item, decision))
            return;
        item.Decision = decision;
        item.Notes = decisionNote;
        item.FinalizedBy = actor;
        item.FinalDecision = CreateFinalDecisionRecord(consensus, assessment, decision, actor, decisionNote);
        // "Keine weitere Maßnahme" closes the incident as GESCHLOSSEN, and every other decision
        // gives ENTSCHIEDEN. ApplyPenaltyAsync accepts either status.
        item.Status = decision == "Keine weitere Maßnahme"
            ? "GESCHLOSSEN"
            : "ENTSCHIEDEN";
        // The detail line pairs the decision with the vote count. For example, 3 votes from 4
        // eligible stewards gives "… · 3/4 Stimmen".
        AddAudit(item, actor, assessment.LeaderOverride ? "LEITERENTSCHEIDUNG FINALISIERT" : "MEHRHEITSENTSCHEIDUNG FINALISIERT", $"{decision} · {consensus.VotesCast}/{consensus.EligibleStewards} Stimmen");
        UpdateIncidentCount();
        RefreshDecisionHistory(item);
        SaveWorkspace(true);
        await _room.SendAsync(new RoomMessage
        {
            Type = "decision",
            Sender = actor,
            Text = $"{item.Id}: {decision}. {item.Notes}",
            Incident = item
        });
    }


    /// <summary>
    /// Passes the live note box text, which may differ from the stored item.Notes if it was edited
    /// after finalizing.
    /// </summary>
    private async Task ApplySelectedPenaltyAsync()
    {
        if (IncidentGrid.SelectedItem is IncidentItem item)
            await ApplyPenaltyAsync(item, DecisionNoteBox.Text);
    }

    /// <summary>
    /// Sends a finalized penalty to the race server and then notifies the driver privately. Every
    /// check runs before dispatch state is written, and authority is checked again after the
    /// confirmation dialog.
    /// </summary>
    private async Task ApplyPenaltyAsync(IncidentItem item, string decisionNote)
    {
        EnsureCollaborativeConnection();
        if (!CanFinalizeRoomDecision())
        {
            System.Windows.MessageBox.Show(ModuleLanguage.Text("Nur die aktuell ausgewiesene Entscheidungsinstanz darf den finalen Strafvorgang an iRacing senden."), ModuleLanguage.Text("Keine Berechtigung"));
            return;
        }
        var decision = item.Decision;
        // A decision counts as finalized only with a non-blank FinalizedBy and one of the two
        // final statuses set by FinalizeDecisionAsync.
        if (string.IsNullOrWhiteSpace(item.FinalizedBy) || item.Status is not ("ENTSCHIEDEN" or "GESCHLOSSEN"))
        {
            System.Windows.MessageBox.Show(ModuleLanguage.Text("Die Entscheidung muss zuerst finalisiert werden."), ModuleLanguage.Text("Strafe noch nicht freigegeben"));
            return;
        }
        if (item.PenaltyApplied)
        {
            System.Windows.MessageBox.Show(ModuleLanguage.Text($"Dieser Strafbefehl wurde bereits um {item.PenaltyAppliedAt:HH:mm:ss} an iRacing gesendet.\n\n{item.PenaltyCommand}\n\nPrüfe den Rennserverstatus, bevor du erneut eingreifst."), ModuleLanguage.Text("Doppelter Strafbefehl verhindert"));
            return;
        }
        // A previous dispatch with an unclear outcome blocks new sends until ConfirmPenaltyAsync
        // or ReleasePenaltyDispatchAsync settles it.
        if (PenaltyDispatchPolicy.RequiresResolution(item))
        {
            System.Windows.MessageBox.Show(ModuleLanguage.Text($"Der Ausgang des Strafversands vom {item.PenaltyDispatchStartedAt:dd.MM.yyyy HH:mm:ss} ist noch ungeklärt.\n\n{item.PenaltyCommand}\n\nPrüfe zuerst sichtbar in iRacing: Ist der Befehl angekommen, bestätige ihn. Ist er sicher nicht angekommen, nutze ‚NICHT ANGEKOMMEN · ERNEUT FREIGEBEN‘."), ModuleLanguage.Text("Doppelter Strafbefehl verhindert"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Add returns false when this incident id is already being sent, for example after a
        // double click. Every exit after this point, including the early returns inside try,
        // passes through the finally block that removes the id.
        if (!_penaltyDispatches.Add(item.Id))
        {
            System.Windows.MessageBox.Show(ModuleLanguage.Text("Dieser Strafvorgang wird bereits ausgeführt. Bitte auf das Ergebnis warten."), ModuleLanguage.Text("Strafbefehl läuft"));
            return;
        }
        try
        {
        // The incident's car number is preferred, then the selected car's number, then empty. For
        // example "#7" becomes "7", while "#" or an empty string stops with the missing-driver
        // message.
        var driverNumber = item.CarNumber.Length <= 0
            ? _raceContext.SelectedCar?.Number ?? ""
            : item.CarNumber;
        var normalizedNumber = driverNumber.TrimStart('#');
        if (string.IsNullOrWhiteSpace(normalizedNumber))
        {
            System.Windows.MessageBox.Show(ModuleLanguage.Text("Dem Vorfall ist noch kein Fahrer zugeordnet. Wähle zuerst den Fahrer im Replay- oder Fahrerfenster aus."), ModuleLanguage.Text("Fahrer fehlt"));
            return;
        }
        // The decision is turned into a command and a summary. The command text is sent only when
        // it is not null.
        if (!IRacingPenaltyPolicy.TryCreate(decision, normalizedNumber, out var penalty, out var penaltyError))
        {
            System.Windows.MessageBox.Show(ModuleLanguage.Text(penaltyError), ModuleLanguage.Text("Kein Strafbefehl verfügbar"));
            return;
        }
        var penaltyCommand = penalty.Command;
        var summary = penalty.Summary;
        if (System.Windows.MessageBox.Show(ModuleLanguage.Text("Strafbefehl jetzt an iRacing senden?\n\n" +
                summary + "\n\n" +
                "Der Fahrer wird anschließend privat informiert. Die Annahme durch den Rennserver muss in iRacing kontrolliert werden."), ModuleLanguage.Text("Strafbefehl verbindlich senden"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        // The modal dialog may stay open while the room hands decision authority to someone else,
        // so permission is checked again before anything is recorded.
        if (!CanFinalizeRoomDecision())
        {
            System.Windows.MessageBox.Show(ModuleLanguage.Text("Das Entscheidungsrecht hat während der Bestätigung gewechselt. Der Strafbefehl wurde nicht gesendet."), ModuleLanguage.Text("Strafvorgang abgebrochen"));
            return;
        }
        // The driver notice is built and checked before TryBegin, so an invalid notice stops the
        // process before any dispatch state exists.
        if (!PenaltyNotificationPolicy.TryCreate(normalizedNumber, decision, decisionNote,
                out var driverMessage, out var messageError))
        {
            System.Windows.MessageBox.Show(ModuleLanguage.Text(messageError), ModuleLanguage.Text("Fahrerbenachrichtigung ungültig"));
            return;
        }
        var dispatchText = penalty.NotificationOnly ? "Verwarnung · nur Mitteilung" : penaltyCommand!;
        // TryBegin stamps the operator, the dispatch text, the start time and a fresh request id
        // on the item. The audit entry, save and shared state that follow happen before anything
        // is sent, so other participants already see a dispatch in progress if this client stops
        // mid-send.
        if (!PenaltyDispatchPolicy.TryBegin(item, CurrentOperatorName(), dispatchText, DateTime.Now,
                Guid.NewGuid(), out var dispatchError))
        {
            System.Windows.MessageBox.Show(ModuleLanguage.Text(dispatchError), ModuleLanguage.Text("Strafversand gesperrt"));
            return;
        }
        item.CarNumber = normalizedNumber;
        AddAudit(item, CurrentOperatorName(), "STRAFVERSAND VORBEREITET", dispatchText + " · " + item.PenaltyDispatchRequestId);
        RefreshDecisionHistory(item);
        SaveWorkspace(true);
        await SharePenaltyDispatchStateAsync(item, item.Id + ": Strafversand vorbereitet");
        if (penaltyCommand is not null)
        {
            // The request id goes along with the command. A failed or unclear result is marked
            // uncertain with its text cut to 180 characters and is never retried automatically.
            var (success, penaltyResult) = await SendRaceControlCommandAsync(penaltyCommand, item.PenaltyDispatchRequestId);
            if (!success)
            {
                PenaltyDispatchPolicy.MarkUncertain(item, LimitText(penaltyResult, 180));
                AddAudit(item, CurrentOperatorName(), "STRAFVERSAND UNKLAR", penaltyResult);
                RefreshDecisionHistory(item);
                SaveWorkspace(true);
                await SharePenaltyDispatchStateAsync(item, item.Id + ": Ausgang des Strafversands muss in iRacing geprüft werden");
                System.Windows.MessageBox.Show(ModuleLanguage.Text($"Der Versand konnte nicht eindeutig bestätigt werden.\n\n{penaltyResult}\n\nControl sendet die Strafe nicht automatisch erneut. Prüfe zuerst den sichtbaren Zustand in iRacing."), ModuleLanguage.Text("Strafstatus unklar"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            PenaltyDispatchPolicy.MarkSent(item, DateTime.Now);
            AddAudit(item, CurrentOperatorName(), "AN IRACING GESENDET", item.PenaltyCommand + "; Serverbestätigung ausstehend");
            RefreshDecisionHistory(item);
            SaveWorkspace(true);
            await _room.SendAsync(new RoomMessage { Type = "penalty-applied", Sender = CurrentOperatorName(), Text = item.Id + ": " + summary + " an iRacing gesendet; Serverstatus prüfen.", Incident = item });
        }

        // The notice uses the request id with ":notice" appended, so it stays distinct from the
        // command request.
        var (messageSuccess, messageResult) = await SendRaceControlCommandAsync(
            driverMessage, item.PenaltyDispatchRequestId + ":notice");
        // When the penalty is only a notification, the notice is the whole penalty. A failed
        // notice therefore makes the dispatch uncertain, just like a failed command.
        if (penalty.NotificationOnly && !messageSuccess)
        {
            PenaltyDispatchPolicy.MarkUncertain(item, LimitText(messageResult, 180));
            AddAudit(item, CurrentOperatorName(), "VERWARNUNGSVERSAND UNKLAR", messageResult);
            RefreshDecisionHistory(item);
            SaveWorkspace(true);
            await SharePenaltyDispatchStateAsync(item, item.Id + ": Ausgang der Verwarnung muss in iRacing geprüft werden");
            System.Windows.MessageBox.Show(ModuleLanguage.Text($"Die Verwarnung konnte nicht eindeutig bestätigt werden.\n\n{messageResult}\n\nSie wird nicht automatisch erneut gesendet. Prüfe zuerst den sichtbaren Chatverlauf in iRacing."), ModuleLanguage.Text("Verwarnungsstatus unklar"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // For a notification-only penalty, the sent state is recorded here, once the notice has
        // succeeded.
        if (penalty.NotificationOnly)
        {
            PenaltyDispatchPolicy.MarkSent(item, DateTime.Now);
            AddAudit(item, CurrentOperatorName(), "AN IRACING GESENDET", item.PenaltyCommand + "; Serverbestätigung ausstehend; Nachricht gesendet");
            RefreshDecisionHistory(item);
            SaveWorkspace(true);
            await _room.SendAsync(new RoomMessage { Type = "penalty-applied", Sender = CurrentOperatorName(), Text = $"{item.Id}: {summary} an iRacing gesendet; Serverstatus prüfen. {messageResult}", Incident = item });
        }
        else if (!messageSuccess)
        {
            // The command was sent but the notice failed. The sent state stays, PenaltyStatus is
            // overwritten with the partial-failure text, and no room message is sent for this
            // case.
            item.PenaltyStatus = "AN IRACING GESENDET · FAHRERNACHRICHT FEHLGESCHLAGEN · SERVERBESTÄTIGUNG PRÜFEN";
            AddAudit(item, CurrentOperatorName(), "FAHRERNACHRICHT FEHLGESCHLAGEN", messageResult);
            RefreshDecisionHistory(item);
            SaveWorkspace(true);
        }
        // Only a command-based penalty can reach this with a failed notice, because the
        // notification-only failure returned earlier.
        if (!messageSuccess)
            System.Windows.MessageBox.Show(ModuleLanguage.Text("Der Strafbefehl wurde an iRacing gesendet, aber die private Nachricht ist fehlgeschlagen. Prüfe zusätzlich die Annahme des Befehls im Simulator.\n\n" + messageResult), ModuleLanguage.Text("Teilweise ausgeführt"));
        }
        finally
        {
            // This frees the incident id for a later attempt on every exit, including exceptions.
            _penaltyDispatches.Remove(item.Id);
        }
    }
    /// <summary>
    /// Keeps the first maximum characters. For example "abcdef" with 4 gives "abcd"; a string at or
    /// under the limit is returned unchanged.
    /// </summary>
    private static string LimitText(string value, int maximum)
        => value.Length <= maximum ? value : value[..maximum];

    private async Task ConfirmSelectedPenaltyAsync()
    {
        if (IncidentGrid.SelectedItem is IncidentItem item)
            await ConfirmPenaltyAsync(item);
    }

    private async Task ReleaseSelectedPenaltyDispatchAsync()
    {
        if (IncidentGrid.SelectedItem is IncidentItem item)
            await ReleasePenaltyDispatchAsync(item);
    }

    /// <summary>
    /// Reopens an unresolved dispatch after the operator has seen in the simulator that the command
    /// did not arrive. It requires decision authority and an explicit yes before the release.
    /// </summary>
    private async Task ReleasePenaltyDispatchAsync(IncidentItem item)
    {
        EnsureCollaborativeConnection();
        if (!CanFinalizeRoomDecision())
        {
            System.Windows.MessageBox.Show(ModuleLanguage.Text("Nur die aktuell ausgewiesene Entscheidungsinstanz darf einen ungeklärten Strafversand erneut freigeben."), ModuleLanguage.Text("Keine Berechtigung"));
            return;
        }
        if (!PenaltyDispatchPolicy.RequiresResolution(item))
        {
            System.Windows.MessageBox.Show(ModuleLanguage.Text("Für diesen Vorfall gibt es keinen ungeklärten Strafversand."), ModuleLanguage.Text("Keine Freigabe erforderlich"));
            return;
        }
        if (System.Windows.MessageBox.Show(ModuleLanguage.Text(
                $"Nur fortfahren, wenn in iRacing sichtbar geprüft wurde, dass dieser Befehl NICHT angekommen ist:\n\n{item.PenaltyCommand}\n\nDanach darf ein neuer Versandversuch gestartet werden."),
                ModuleLanguage.Text("Strafversand wirklich erneut freigeben?"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        // The request id is read before the release call so the audit entry can name the request
        // that was released.
        var requestId = item.PenaltyDispatchRequestId;
        if (!PenaltyDispatchPolicy.TryReleaseForRetry(item, CurrentOperatorName(), out var error))
        {
            System.Windows.MessageBox.Show(ModuleLanguage.Text(error), ModuleLanguage.Text("Freigabe nicht möglich"));
            return;
        }
        AddAudit(item, CurrentOperatorName(), "STRAFVERSAND ERNEUT FREIGEGEBEN", "In iRacing als nicht angekommen geprüft · " + requestId);
        RefreshDecisionHistory(item);
        SaveWorkspace(true);
        await SharePenaltyDispatchStateAsync(item, item.Id + ": ungeklärter Strafversand wurde nach Sichtprüfung erneut freigegeben");
    }

    /// <summary>
    /// Shares the item's dispatch fields with the room under a separate message type, apart from
    /// the penalty-applied and penalty-confirmed messages.
    /// </summary>
    private Task SharePenaltyDispatchStateAsync(IncidentItem item, string text)
        => _room.SendAsync(new RoomMessage
        {
            Type = "penalty-dispatch-state",
            Sender = CurrentOperatorName(),
            Text = text,
            Incident = item
        });

    /// <summary>
    /// Records that the penalty is visible on the race server. It accepts either a sent dispatch or
    /// an unresolved one; the question text differs for each case, and an already confirmed penalty
    /// is refused.
    /// </summary>
    private async Task ConfirmPenaltyAsync(IncidentItem item)
    {
        EnsureCollaborativeConnection();
        var needsResolution = PenaltyDispatchPolicy.RequiresResolution(item);
        if (!item.PenaltyApplied && !needsResolution)
        {
            System.Windows.MessageBox.Show(ModuleLanguage.Text("Es wurde noch kein Strafbefehl an iRacing gesendet."), ModuleLanguage.Text("Keine Strafe zu bestätigen"));
            return;
        }
        // A duplicate confirmation is refused before the permission check, so any participant sees
        // who confirmed it and when.
        if (!string.IsNullOrWhiteSpace(item.PenaltyConfirmedBy))
        {
            System.Windows.MessageBox.Show(ModuleLanguage.Text($"Bereits durch {item.PenaltyConfirmedBy} um {item.PenaltyConfirmedAt:HH:mm:ss} bestätigt."), ModuleLanguage.Text("Strafe bestätigt"));
            return;
        }
        if (!CanFinalizeRoomDecision())
        {
            System.Windows.MessageBox.Show(ModuleLanguage.Text("Nur der Reko-Leiter kann die sichtbare Annahme der Strafe bestätigen."), ModuleLanguage.Text("Keine Berechtigung"));
            return;
        }
        if (System.Windows.MessageBox.Show(
                ModuleLanguage.Text(needsResolution
                    ? "Der technische Versandstatus war unklar. Ist dieser Befehl trotzdem in iRacing sichtbar und korrekt zugeordnet?\n\n" +
                      item.PenaltyCommand
                    : "Ist die Strafe im iRacing-Rennserver sichtbar und korrekt zugeordnet?"),
                ModuleLanguage.Text("Sichtbare Serverbestätigung"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        if (needsResolution)
        {
            // An unresolved dispatch is first marked sent, with its original start time or the
            // current time if none was stored, and announced as applied. The confirmation below
            // then builds on a sent state.
            PenaltyDispatchPolicy.MarkSent(item, item.PenaltyDispatchStartedAt ?? DateTime.Now);
            await _room.SendAsync(new RoomMessage
            {
                Type = "penalty-applied",
                Sender = CurrentOperatorName(),
                Text = item.Id + ": ungeklärter Versand in iRacing sichtbar gefunden.",
                Incident = item
            });
        }
        // These fields are set before MarkConfirmed, and PenaltyConfirmedBy then serves as both
        // the audit actor and the message sender.
        item.PenaltyConfirmedBy = CurrentOperatorName();
        item.PenaltyConfirmedAt = DateTime.Now;
        item.PenaltyStatus = "IN IRACING SICHTBAR BESTÄTIGT";
        PenaltyDispatchPolicy.MarkConfirmed(item);
        AddAudit(item, item.PenaltyConfirmedBy, "IRACING-ANNAHME BESTÄTIGT", item.PenaltyCommand);
        RefreshDecisionHistory(item);
        SaveWorkspace(true);
        await _room.SendAsync(new RoomMessage
        {
            Type = "penalty-confirmed",
            Sender = item.PenaltyConfirmedBy,
            Text = item.Id + ": Annahme in iRacing sichtbar bestätigt.",
            Incident = item
        });
    }
}
