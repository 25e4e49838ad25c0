/*
 * Rewrites known English workspace text into German, fills or tops up scenes with default overlay
 * elements, switches the visible section and runs the room create, join and leave panels. Chat and
 * race-control commands go either straight to the local host connection (_iracing) or through the
 * room to whichever participant is the host. Requests sent over the room are matched to their
 * replies through _pendingRemoteCommands, keyed by request id. On the host side, admin and replay
 * requests are checked for enable state, role and rate before they run. The flags _roomEntryBusy,
 * _roomEntered and _demoRoomActive keep entry handlers from re-entering or overlapping a session.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Calnevo.Localization;

namespace DalraTor;

public partial class BroadcastWorkspace : UserControl
{
    /// <summary>
    /// Only exact known English values are replaced, and anything else falls through unchanged, so
    /// running this a second time changes nothing more.
    /// </summary>
    private void TranslateExistingWorkspace()
    {
        if (_state.ProjectName == "Calnevo Championship")
            _state.ProjectName = "Calnevo Meisterschaft";
        // Scene names match regardless of case, unlike the element titles and incident fields
        // below, which use exact, case-sensitive switch matches.
        Dictionary<string, string> sceneNames = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Pre-Show"] = "Vorbericht", ["Starting Grid"] = "Startaufstellung", ["Race"] = "Rennen", ["Safety Car"] = "Safety-Car", ["Replay"] = "Wiederholung", ["Results"] = "Ergebnisse",
        };
        foreach (BroadcastScene scene in _state.Scenes)
        {
            if (sceneNames.TryGetValue(scene.Name, out string? translatedScene))
                scene.Name = translatedScene;
            foreach (BroadcastElement element in scene.Elements)
            {
                element.Title = element.Title switch { "RACE" => "RENNEN", "RACE INFO" => "RENNINFORMATION", _ => element.Title };
                // Replace works on substrings, so these phrases are swapped even when they sit
                // inside a longer subtitle.
                element.Subtitle = element.Subtitle.Replace("ROUND 04", "LAUF 04").Replace("LIVE DATA", "LIVE-DATEN")
                    .Replace("Drop-in asset support follows next", "Dateien direkt einfügen folgt als Nächstes");
                // The accent colour comparison ignores case, so a lowercase hex value is replaced
                // as well.
                if (string.Equals(element.Accent, "#FF1024", StringComparison.OrdinalIgnoreCase)) element.Accent = "#FF0000";
            }
        }

        foreach (IncidentItem incident in _state.Incidents)
        {
            incident.Status = incident.Status switch { "NEW" => "NEU", "REVIEW" => "PRÜFUNG", "CLOSED" => "GESCHLOSSEN", "DECIDED" => "ENTSCHIEDEN", _ => incident.Status };
            incident.AssignedTo = incident.AssignedTo switch
            {
                "Unassigned" => "Nicht zugewiesen", "Race Control 1" => "Rennleitung 1", "Race Control 2" => "Rennleitung 2", "Chief Steward" => "Leitender Steward", _ => incident.AssignedTo
            };
            incident.Type = incident.Type switch { "Turn 3 contact" => "Kontakt in Kurve 3", "Unsafe rejoin" => "Unsichere Rückkehr", "Manual review" => "Manuelle Prüfung", _ => incident.Type };
        }
    }

    /// <summary>
    /// For each scene a fresh populated template is built from its name. Empty scenes receive every
    /// template element, and a sparse race scene receives only the kinds it lacks. Other scenes
    /// keep their elements and only get the default theme when theirs is blank.
    /// </summary>
    private void EnsureBroadcastWorkspace()
    {
        foreach (BroadcastScene scene in _state.Scenes)
        {
            if (string.IsNullOrWhiteSpace(scene.ThemeId)) scene.ThemeId = "control-red";
            // The reference is built for every scene, even ones left untouched. Its elements are
            // new objects, so adding them never shares instances between scenes.
            BroadcastScene reference = CreateScene(scene.Name, populated: true);
            if (scene.Elements.Count == 0)
            {
                foreach (BroadcastElement element in reference.Elements) scene.Elements.Add(element);
                continue;
            }

            // Matches only a scene named Rennen with at most three elements that already has a
            // timing tower, a driver card, and either race info or a session header. Example:
            // tower, card and race info qualify, so battle box, fastest lap and lap counter are
            // added from the default template, but no session header because race info is present.
            bool reshapedVisibleRaceWorkspace = scene.Name == "Rennen" && scene.Elements.Count <= 3
                && scene.Elements.Any(element => element.Kind == "Timing Tower") && scene.Elements.Any(element => element.Kind == "Driver Card")
                && scene.Elements.Any(element => element.Kind is "Race Info" or "Session Header");
            // Skips any kind already in the scene, and skips Session Header when a Race Info
            // element exists, since both fill the header slot.
            if (reshapedVisibleRaceWorkspace)
                foreach (BroadcastElement element in reference.Elements.Where(candidate => scene.Elements.All(existing => existing.Kind != candidate.Kind)
                    && (candidate.Kind != "Session Header" || !scene.Elements.Any(existing => existing.Kind == "Race Info"))))
                    scene.Elements.Add(element);
        }
    }

    /// <summary>
    /// Always returns the control-red theme. When populated, the layout depends on the exact German
    /// scene name, and positions and sizes are fixed pixel values.
    /// </summary>
    private static BroadcastScene CreateScene(string name, bool populated)
    {
        BroadcastScene scene = new() { Name = name, ThemeId = "control-red" };
        if (!populated) return scene;
        switch (name)
        {
        case "Vorbericht":
            scene.Elements.Add(new BroadcastElement { Kind = "Session Header", Title = "CALNEVO MEISTERSCHAFT", Subtitle = "LIVE VOM CIRCUIT", X = 190, Y = 34, Width = 580, Height = 70 });
            scene.Elements.Add(new BroadcastElement { Kind = "Track Map", Title = "HEUTIGE STRECKE", Subtitle = "TRACK PREVIEW", X = 260, Y = 145, Width = 440, Height = 250 });
            scene.Elements.Add(new BroadcastElement { Kind = "Ticker", Title = "LIVE", Subtitle = "DER STREAM BEGINNT IN KÜRZE", X = 180, Y = 458, Width = 600, Height = 48 });
            break;
        case "Startaufstellung":
            scene.Elements.Add(new BroadcastElement { Kind = "Session Header", Title = "STARTAUFSTELLUNG", Subtitle = "LIVE GRID", X = 220, Y = 25, Width = 520, Height = 65 });
            scene.Elements.Add(new BroadcastElement { Kind = "Starting Grid", Title = "STARTAUFSTELLUNG", Subtitle = "LIVE-DATEN", X = 210, Y = 112, Width = 540, Height = 360 });
            break;
        case "Safety-Car":
            scene.Elements.Add(new BroadcastElement { Kind = "Flag", Title = "RACE CONTROL", Subtitle = "SAFETY CAR", X = 330, Y = 38, Width = 300, Height = 72 });
            scene.Elements.Add(new BroadcastElement { Kind = "Timing Tower", Title = "RENNEN", Subtitle = "LIVE-DATEN", X = 26, Y = 120, Width = 250, Height = 330 });
            scene.Elements.Add(new BroadcastElement { Kind = "Track Map", Title = "STRECKENPOSITIONEN", Subtitle = "LIVE", X = 610, Y = 125, Width = 320, Height = 210 });
            scene.Elements.Add(new BroadcastElement { Kind = "Ticker", Title = "INFO", Subtitle = "SAFETY CAR · ÜBERHOLVERBOT", X = 280, Y = 456, Width = 400, Height = 48 });
            break;
        case "Wiederholung":
            scene.Elements.Add(new BroadcastElement { Kind = "Replay Bug", Title = "REPLAY", X = 32, Y = 28, Width = 150, Height = 48 });
            scene.Elements.Add(new BroadcastElement { Kind = "Driver Card", Title = "AUSGEWÄHLTER FAHRER", Subtitle = "REPLAY", X = 555, Y = 426, Width = 365, Height = 82 });
            break;
        case "Ergebnisse":
            scene.Elements.Add(new BroadcastElement { Kind = "Session Header", Title = "OFFIZIELLES ERGEBNIS", Subtitle = "RACE COMPLETE", X = 205, Y = 25, Width = 550, Height = 65 });
            scene.Elements.Add(new BroadcastElement { Kind = "Results", Title = "ERGEBNISSE", Subtitle = "LIVE-DATEN", X = 190, Y = 110, Width = 580, Height = 370 });
            break;
        // Any unrecognised name, including Rennen, gets this six-element race layout.
        default:
            scene.Elements.Add(new BroadcastElement { Kind = "Timing Tower", Title = "RENNEN", Subtitle = "LIVE-DATEN", X = 26, Y = 100, Width = 245, Height = 330 });
            scene.Elements.Add(new BroadcastElement { Kind = "Session Header", Title = "CALNEVO GT SERIE", Subtitle = "LIVE", X = 260, Y = 22, Width = 440, Height = 65 });
            scene.Elements.Add(new BroadcastElement { Kind = "Battle Box", Title = "KAMPF UM POSITION", Subtitle = "LIVE-DATEN", X = 350, Y = 104, Width = 360, Height = 85 });
            scene.Elements.Add(new BroadcastElement { Kind = "Fastest Lap", Title = "SCHNELLSTE RUNDE", Subtitle = "1:48.242", X = 646, Y = 210, Width = 285, Height = 75 });
            scene.Elements.Add(new BroadcastElement { Kind = "Lap Counter", Title = "RUNDE", X = 790, Y = 22, Width = 140, Height = 76 });
            scene.Elements.Add(new BroadcastElement { Kind = "Driver Card", Title = "MAX MUSTERMANN", Subtitle = "P4 · #117 · TEAM CALNEVO", X = 555, Y = 426, Width = 365, Height = 82 });
            break;
        }
        return scene;
    }

    /// <summary>
    /// A sender that is not a button or has no Tag falls back to the Team section.
    /// </summary>
    private void Nav_Click(object sender, RoutedEventArgs e) => NavigateSection((sender as Button)?.Tag?.ToString() ?? "Team");

    public void UseExternalNavigation()
    {
        InternalNavigation.Visibility = Visibility.Collapsed;
        InternalNavigationColumn.Width = new GridLength(0);
    }

    /// <summary>
    /// The member editor popup is closed first. An unknown tag then throws before any view is
    /// hidden, so the current view stays visible. The overview grid is hidden here but is never
    /// chosen as the target.
    /// </summary>
    public void NavigateSection(string tag)
    {
        MemberEditorPopup.IsOpen = false;
        if (tag is not ("Broadcast" or "Timing" or "RaceControl" or "Team")) throw new ArgumentOutOfRangeException(nameof(tag));
        foreach (Grid view in new[] { OverviewView, BroadcastView, TimingView, RaceControlView, TeamView }) view.Visibility = Visibility.Collapsed;
        Grid target = tag switch { "Broadcast" => BroadcastView, "Timing" => TimingView, "RaceControl" => RaceControlView, _ => TeamView };
        target.Visibility = Visibility.Visible;
    }

    private void OpenCreateRoom_Click(object sender, RoutedEventArgs e) => OpenRoomEntry(create: true);
    private void OpenJoinRoom_Click(object sender, RoutedEventArgs e) => OpenRoomEntry(create: false);

    /// <summary>
    /// Ignored while a demo room, an entry in progress or a live room session exists. The create
    /// flag is stored in _roomEntryCreating, which SubmitRoomEntryAsync reads to choose its
    /// validation and the create or join call.
    /// </summary>
    private void OpenRoomEntry(bool create)
    {
        if (_demoRoomActive || _roomEntryBusy || _room.HasActiveRoomSession) return;
        _roomEntryCreating = create;
        RoomLandingPanel.Visibility = Visibility.Collapsed;
        RoomEntryPanel.Visibility = Visibility.Visible;
        // Creating shows the demo-room button and the project fields. Joining shows the room-code
        // and access-code fields instead.
        StartDemoRoomButton.Visibility = create ? Visibility.Visible : Visibility.Collapsed;
        CreateRoomFields.Visibility = create ? Visibility.Visible : Visibility.Collapsed;
        JoinRoomFields.Visibility = create ? Visibility.Collapsed : Visibility.Visible;
        RoomEntryTitle.Text = create ? "Raum erstellen" : "Raum beitreten";
        RoomEntryHint.Text = create
            ? "Du wirst automatisch Raumleiter. Den Zugangscode zum Einladen erhältst du nach dem Erstellen."
            : "Gib deinen Namen und die Zugangsdaten des Raumleiters ein. Deine Rolle weist dir anschließend der Raumleiter zu.";
        SubmitRoomEntryButton.Content = create ? "RAUM ERSTELLEN" : "RAUM BEITRETEN";
        RoomEntryError.Text = "";
        UpdateResumeRoomButton();
        OperatorNameBox.Focus();
    }

    /// <summary>
    /// Cancelling is blocked while a connect is running, so the form cannot vanish under a pending
    /// request.
    /// </summary>
    private void CancelRoomEntry_Click(object sender, RoutedEventArgs e)
    {
        if (_roomEntryBusy) return;
        RoomEntryPanel.Visibility = Visibility.Collapsed;
        RoomLandingPanel.Visibility = Visibility.Visible;
        RoomEntryError.Text = "";
    }

    private async void SubmitRoomEntry_Click(object sender, RoutedEventArgs e) => await SubmitRoomEntryAsync();

    /// <summary>
    /// Validation failures only set an error text and return, leaving all state untouched. After
    /// validation, the busy flag and the disabled panel block any second submit until the finally
    /// block.
    /// </summary>
    private async Task SubmitRoomEntryAsync()
    {
        if (_demoRoomActive || _roomEntryBusy || _room.HasActiveRoomSession) return;
        string name = OperatorNameBox.Text.Trim();
        if (name.Length == 0) { RoomEntryError.Text = "Bitte deinen Namen eingeben."; return; }
        // Creating requires a room name. Joining requires both the room code and the access code.
        if (_roomEntryCreating && String.IsNullOrWhiteSpace(ProjectNameBox.Text)) { RoomEntryError.Text = "Bitte einen Raumnamen eingeben."; return; }
        if (!_roomEntryCreating && (String.IsNullOrWhiteSpace(RoomCodeBox.Text) || String.IsNullOrWhiteSpace(AccessCodeBox.Text)))
        { RoomEntryError.Text = "Bitte Raumcode und Zugangscode eingeben."; return; }

        _roomEntryBusy = true;
        RoomEntryPanel.IsEnabled = false;
        RoomEntryError.Text = _roomEntryCreating ? "Raum wird erstellt …" : "Verbindung wird hergestellt …";
        try
        {
            // _roomEntered is cleared before connecting. RefreshRoomPresentation sets it again
            // once the room reports a connection.
            _roomEntered = false;
            ResetRoomParticipantTracking();
            if (_roomEntryCreating)
                await _room.CreateRoomAsync(ServerAddressBox.Text, name, ProjectNameBox.Text.Trim(), "Reko-Leiter");
            else
                await _room.JoinRoomAsync(ServerAddressBox.Text, RoomCodeBox.Text, AccessCodeBox.Text, name, "Beobachter");
            RefreshRoomPresentation();
        }
        catch (Exception exception)
        {
            // On any failure the room is stopped so no half-open session lingers, and the
            // exception text is appended to the shown error.
            await _room.StopAsync();
            _roomEntered = false;
            RoomStatusText.Text = "NICHT VERBUNDEN";
            RoomEntryError.Text = "Verbindung fehlgeschlagen. Prüfe die Zugangsdaten und die Serveradresse unter Erweiterte Verbindung.\n" + exception.Message;
            RefreshRoomPresentation();
        }
        finally
        {
            // Runs on success and on failure, so the form is always re-enabled.
            _roomEntryBusy = false;
            RoomEntryPanel.IsEnabled = true;
            UpdateResumeRoomButton();
        }
    }

    /// <summary>
    /// Demo mode takes over completely. Otherwise a live connection latches _roomEntered to true.
    /// The room counts as active only when it was entered and still has a session, so a session
    /// that is reconnecting stays active while IsConnected is false.
    /// </summary>
    private void RefreshRoomPresentation()
    {
        if (_demoRoomActive) { RefreshDemoRoom(); return; }
        if (_room.IsConnected) _roomEntered = true;
        bool active = _roomEntered && _room.HasActiveRoomSession;
        ApplyRoomPresentation(active, _room.IsConnected, _room.IsOwner);
        if (active)
        {
            ConnectedRoomTitle.Text = ProjectNameBox.Text + " · " + _room.RoomCode;
            // Only the owner sees the invite details. Other participants get an empty text.
            RoomInviteText.Text = _room.IsOwner
                ? ModuleLanguage.Text($"Raumcode: {_room.RoomCode}\nZugangscode: {_room.AccessCode}\nServer: {ServerAddressBox.Text.Trim()}") : "";
        }
    }

    /// <summary>
    /// When inactive, the landing panel comes back only if the entry form is not showing, so an
    /// open form with its error stays on screen. Owner controls need active, connected and owner
    /// all true. Chat needs active and connected.
    /// </summary>
    private void ApplyRoomPresentation(bool active, bool connected, bool owner)
    {
        ConnectedRoomPanel.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        if (active)
        {
            RoomLandingPanel.Visibility = Visibility.Collapsed;
            RoomEntryPanel.Visibility = Visibility.Collapsed;
        }
        else if (RoomEntryPanel.Visibility != Visibility.Visible)
        {
            RoomLandingPanel.Visibility = Visibility.Visible;
        }
        OwnerRoomPanel.Visibility = active && connected && owner ? Visibility.Visible : Visibility.Collapsed;
        OwnerRoomPanel.IsEnabled = active && connected && owner;
        // The roster list's Tag holds the same owner flag as a boolean.
        RoomRosterList.Tag = active && connected && owner;
        // Closing the popup here keeps a non-owner, or a disconnected owner, from continuing to
        // edit a member.
        if (!OwnerRoomPanel.IsEnabled) MemberEditorPopup.IsOpen = false;
        RoomInviteExpander.Visibility = active && connected && owner ? Visibility.Visible : Visibility.Collapsed;
        RoomChatActions.IsEnabled = active && connected;
    }

    private async void LeaveRoom_Click(object sender, RoutedEventArgs e) => await ExecuteUiActionAsync(LeaveRoomAsync, "Raum verlassen");

    /// <summary>
    /// A demo room ends without any network call. The button is re-enabled in finally even if
    /// StopAsync throws, and the exception then reaches ExecuteUiActionAsync.
    /// </summary>
    private async Task LeaveRoomAsync()
    {
        if (_demoRoomActive) { EndDemoRoom(); return; }
        LeaveRoomButton.IsEnabled = false;
        try
        {
            await _room.StopAsync();
            _roomEntered = false;
            ResetRoomParticipantTracking();
            RoomEntryPanel.Visibility = Visibility.Collapsed;
            RoomStatusText.Text = "LOKAL · NICHT VERBUNDEN";
            RefreshRoomPresentation();
            UpdateResumeRoomButton();
        }
        finally { LeaveRoomButton.IsEnabled = true; }
    }

    private async void SendChat_Click(object sender, RoutedEventArgs e) => await ExecuteUiActionAsync(SendChatAsync, "Chatnachricht senden");
    private async void ChatInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            await ExecuteUiActionAsync(SendChatAsync, "Chatnachricht senden");
            // Handled is set only after the send completes, so Enter is not passed on to the text
            // box.
            e.Handled = true;
        }
    }

    /// <summary>
    /// Blank input is ignored and the text is sent trimmed. If SendAsync throws, the clear is
    /// skipped and the typed text stays in the box.
    /// </summary>
    private async Task SendChatAsync()
    {
        if (string.IsNullOrWhiteSpace(ChatInput.Text)) return;
        if (_demoRoomActive)
        {
            AddDemoChat(DemoOperatorName + ": " + ChatInput.Text.Trim());
            ChatInput.Clear();
            return;
        }
        await _room.SendAsync(new RoomMessage { Type = "chat", Sender = OperatorNameBox.Text.Trim(), Text = ChatInput.Text.Trim() });
        ChatInput.Clear();
    }

    /// <summary>
    /// Each call gets a fresh request id: 32 hex digits without hyphens, from the N format.
    /// </summary>
    private Task<(bool Success, string Message)> SendRaceControlCommandAsync(string command) => SendRaceControlCommandAsync(command, Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The checks run in a fixed order: blocked modes, then the demo room, then connection state.
    /// With no connection but an active session, the command is refused rather than run locally.
    /// With neither, it goes straight to the local host. When connected, the local participant's
    /// role is checked against the same policy the host uses before the request is sent.
    /// </summary>
    private async Task<(bool Success, string Message)> SendRaceControlCommandAsync(string command, string requestId)
    {
        if (_shutdownInProgress || _overviewExample || !_operationsAccess())
            return (false, "Keine Freigabe, Beispieldaten oder Modul geschlossen: Rennbefehle gesperrt.");
        if (_demoRoomActive) return (false, "Demo-Raum: Echte iRacing-Befehle sind gesperrt.");
        if (!_room.IsConnected)
        {
            if (_room.HasActiveRoomSession)
                return await RejectRemoteCommandAsync("Der Internetraum wird gerade neu verbunden. Der iRacing-Befehl wurde aus Sicherheitsgründen nicht lokal ausgeführt.");
            (bool localSuccess, string localMessage) = await _iracing.SendAdminCommandAsync(command);
            // Add returns false for a request id that is already recorded, so a repeated id is
            // logged at most once.
            if (localSuccess && _commandAudits.Add(requestId))
            {
                _automation?.AddActivity("IRACING · " + OperatorNameBox.Text.Trim() + " · " + command);
                RecordRaceControlLog(requestId, OperatorNameBox.Text.Trim(), "IRACING-BEFEHL", command);
            }
            return localSuccess ? (true, localMessage) : await RejectRemoteCommandAsync(localMessage);
        }
        RoomParticipant? local = _roomParticipants.GetValueOrDefault(_room.LocalParticipantId);
        if (local is null || !IRacingCommandPolicy.IsAuthorized(local.Role, command))
            return await RejectRemoteCommandAsync("Die aktuelle Raumrolle " + (local?.Role ?? "Unbekannt") + " darf diesen iRacing-Befehl nicht senden.");
        // With RunContinuationsAsynchronously, whoever completes this source with the reply does
        // not run this method's continuation inline.
        TaskCompletionSource<(bool Success, string Message)> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // The entry is registered before sending, so even an immediate reply finds a waiting
        // source.
        _pendingRemoteCommands[requestId] = completion;
        try
        {
            await _room.SendAsync(new RoomMessage { Type = "admin-command-request", Sender = OperatorNameBox.Text.Trim(), Command = command, RequestId = requestId, Text = "iRacing-Befehl angefordert: " + command });
            // If the 5-second delay finishes first, the command is rejected. The finally block
            // then removes the entry, so a late reply finds nothing to complete.
            if (await Task.WhenAny(completion.Task, Task.Delay(TimeSpan.FromSeconds(5))) != completion.Task)
                return await RejectRemoteCommandAsync("Kein verbundener iRacing-Host hat den Befehl innerhalb von 5 Sekunden bestätigt.");
            (bool success, string message) = await completion.Task;
            if (success && _commandAudits.Add(requestId))
            {
                AddActivity("IRACING · " + OperatorNameBox.Text.Trim() + " · " + command);
                RecordRaceControlLog(requestId, OperatorNameBox.Text.Trim(), "IRACING-BEFEHL", command);
                // The audit is shared with the room only after the host confirms success, and only
                // once per request id.
                await TryShareCommandAuditAsync("command-audit", requestId, command, "iRacing-Befehl gesendet: " + command, true);
            }
            return success ? (true, message) : await RejectRemoteCommandAsync(message);
        }
        catch (Exception exception) { return await RejectRemoteCommandAsync("Der iRacing-Befehl konnte nicht übertragen werden: " + exception.Message); }
        finally { _pendingRemoteCommands.Remove(requestId); }
        // The local function captures requestId and command, so every rejection path reports the
        // same pair.
        Task<(bool, string)> RejectRemoteCommandAsync(string reason) => new CommandFailureScope { workspace = this, requestId = requestId, command = command }.FailAsync(reason);
    }

    /// <summary>
    /// Only a successful jump that carries an incident moves that incident to PRÜFUNG, and only
    /// when policy allows review editing and the assignment change. It then adds an audit entry,
    /// refreshes the history, saves silently and broadcasts the incident. The format 0.# prints 7.5
    /// as 7.5 and 10.0 as 10.
    /// </summary>
    private async Task<(bool Success, string Message)> SendReplayAndTrackAsync(ReplayControlCommand command)
    {
        (bool success, string message) = await SendReplayControlAsync(command);
        if (success && command.Action.Equals("jump", StringComparison.OrdinalIgnoreCase) && command.Incident is { } incident)
        {
            AddActivity("Replay für " + incident.Id + " am iRacing-Host geöffnet");
            if (IncidentWorkflowPolicy.CanEditReview(incident)
                && CanChangeIncidentAssignment(incident, incident.AssignedTo, "PRÜFUNG", out string error))
            {
                incident.Status = "PRÜFUNG";
                AddAudit(incident, CurrentOperatorName(), "UNTERSUCHUNG GESTARTET", $"Replay mit {command.PreRollSeconds:0.#} s Vorlauf geöffnet");
                RefreshDecisionHistory(incident);
                SaveWorkspace(silent: true);
                await _room.SendAsync(new RoomMessage { Type = "assignment", Sender = CurrentOperatorName(), Text = incident.Id + ": Untersuchung gestartet.", Incident = incident });
            }
        }
        return (success, message);
    }

    /// <summary>
    /// Runs only on the room's host with a live host connection, and other participants ignore the
    /// message. Blocked or disabled states are rejected first, then the rate limit, and otherwise
    /// the command executes. The result is always sent back with the original RequestId so the
    /// requester can match it.
    /// </summary>
    private async Task HandleRemoteReplayCommandAsync(RoomMessage message)
    {
        if (!_iracing.IsConnected || !_room.IsIRacingHost || message.ReplayControl is null) return;
        IRacingControlResult result = !_remoteCommandsEnabled || _shutdownInProgress || _overviewExample || !_operationsAccess()
            ? IRacingControlResult.Rejected("Fernbefehle sind am iRacing-Host gesperrt.")
            : IsRemoteRateLimited(message.SenderId)
                ? IRacingControlResult.Rejected("Zu viele Replay- oder Kamerabefehle in kurzer Zeit. Bitte kurz warten.")
                : _iracing.ExecuteReplayControl(message.ReplayControl);
        _automation?.AddActivity($"REMOTE-REPLAY · {message.Sender} · {(result.Sent ? "BESTÄTIGT" : "ABGELEHNT")} · {result.Message}");
        await _room.SendAsync(new RoomMessage { Type = "replay-command-result", Sender = OperatorNameBox.Text.Trim(), RequestId = message.RequestId, ReplayControl = message.ReplayControl, Success = result.Sent, Text = result.Message });
    }

    /// <summary>
    /// The action is compared in lower case, and unknown actions return the raw action text.
    /// Example: seek with Next true and SearchIncident false gives Nächste Runde.
    /// </summary>
    private static string DescribeReplayCommand(ReplayControlCommand command) => command.Action.ToLowerInvariant() switch
    {
        "jump" => $"Vorfall {command.Incident?.Id ?? "unbekannt"} · {command.PreRollSeconds:0.#} s Vorlauf",
        "camera" => $"Kamera auf #{command.CarNumber} · Gruppe {command.CameraGroup} · Kamera {command.CameraNumber}",
        "speed" => $"Replay-Geschwindigkeit {command.Speed}x",
        "seek" => (command.Next ? "Nächste" : "Vorherige") + " " + (command.SearchIncident ? "Vorfallstelle" : "Runde"),
        _ => command.Action
    };

    /// <summary>
    /// Non-host participants ignore the request. The checks run in order: blocked modes, disabled
    /// remote commands, the sender role carried in the message, then the rate limit. Each failing
    /// check replies with its own reason, and the command runs only after all of them pass.
    /// </summary>
    private async Task HandleRemoteAdminCommandAsync(RoomMessage message)
    {
        if (!_iracing.IsConnected || !_room.IsIRacingHost) return;
        if (_shutdownInProgress || _overviewExample || !_operationsAccess())
        {
            await ReplyToRemoteCommandAsync(false, "Rennleitungsbefehle sind an diesem Rechner gesperrt.");
            return;
        }
        if (!_remoteCommandsEnabled)
        {
            await ReplyToRemoteCommandAsync(false, "Fernbefehle sind am iRacing-Host gesperrt.");
            return;
        }
        if (!IsRemoteCommandAuthorized(message.SenderRole, message.Command))
        {
            await ReplyToRemoteCommandAsync(false, "Rolle " + message.SenderRole + " darf diesen Befehl nicht ausführen.");
            return;
        }
        if (IsRemoteRateLimited(message.SenderId))
        {
            await ReplyToRemoteCommandAsync(false, "Zu viele Fernbefehle in kurzer Zeit. Bitte kurz warten.");
            return;
        }
        (bool success, string sentMessage) = await _iracing.SendAdminCommandAsync(message.Command);
        await ReplyToRemoteCommandAsync(success, sentMessage);
        // Every reply goes through RemoteCommandResultScope with the original message, which ties
        // the answer to the incoming request.
        Task ReplyToRemoteCommandAsync(bool success, string text) => new RemoteCommandResultScope { workspace = this, message = message }.ReportAsync(success, text);
    }

    private static bool IsRemoteCommandAuthorized(string role, string command)
    {
        // Dieselbe Rechtematrix wie bei lokal erzeugten Befehlen.
        return IRacingCommandPolicy.IsAuthorized(role, command);
    }
}
