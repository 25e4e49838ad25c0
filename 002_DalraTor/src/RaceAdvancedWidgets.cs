/*
 * Builds the race-control workspace panels as WPF element trees: driver center, replay and camera
 * control, chat messages, automation, and session reports with live acceptance. Each factory
 * creates its controls and subscribes them to the shared RaceControlWorkspaceContext, whose
 * selection, snapshot and incident events push fresh data into the view. Clicks write selections
 * back into that context and hand side effects to injected delegates and services: replay
 * commands, note and evidence saving, chat sending, persistence and report export. The async
 * buttons disable themselves while a call is pending, re-enable in finally, and show the resulting
 * or exception message in a status text. The private helpers at the end give every panel the same
 * title, label, button, grid and row layout.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Calnevo.Localization;

namespace DalraTor;

/// <summary>
/// Additional production workspaces that use the real iRacing telemetry, event log and
/// broadcast chat command paths.
/// </summary>
internal static class RaceAdvancedWidgets
{
    /// <summary>
    /// Returns a scrollable panel that mirrors context.SelectedCar: choosing a car in the list
    /// writes it back to the context, and the local Update function redraws every control from the
    /// context whenever the selection, the snapshot, the incident collection or the driver notes
    /// change.
    /// </summary>
    public static UIElement CreateDriverCenter(
        RaceControlWorkspaceContext context,
        Func<ReplayControlCommand, Task<(bool Sent, string Message)>> sendReplay,
        Func<RaceCarItem, string, Task> saveNote)
    {
        var cars = new LocalListBox { ItemsSource = context.Cars, DisplayMemberPath = "DisplayName", MinHeight = 100 };
        var selected = new LocalTextBlock { Text = "Kein Fahrer ausgewählt", FontSize = 16, FontWeight = FontWeights.SemiBold };
        var details = Muted("Fahrer in der Liste oder auf der Streckenkarte auswählen.");
        var events = new LocalListBox { MinHeight = 90 };
        var note = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 70 };
        // Guards against feedback: Update sets cars.SelectedItem itself, which raises
        // SelectionChanged, and without the flag that handler would write the same car back into
        // context.SelectedCar while Update is still running.
        var syncing = false;
        // Number of the car whose note is loaded in the note box; compared in Update so the box is
        // reloaded only when the selection moves to another car number.
        string? noteCar = null;

        void Update()
        {
            var car = context.SelectedCar;
            // The flag is cleared right after the assignment, because SelectionChanged is raised
            // synchronously while SelectedItem is set.
            syncing = true;
            cars.SelectedItem = car;
            syncing = false;
            selected.Text = car == null ? "Kein Fahrer ausgewählt" : $"#{car.Number} · {car.Driver}";
            details.Text = car == null
                ? "Fahrer in der Liste oder auf der Streckenkarte auswählen."
                : $"P{car.Position} · Klasse P{car.ClassPosition} · Runde {car.Lap} · {car.SpeedKph:0} km/h · {(car.OnPitRoad ? "BOX" : "STRECKE")}";
            // An incident belongs to the driver if either its CarIdx or its car number matches, so
            // entries that carry only one of the two still appear; they are listed newest first as
            // "time  type  ·  confidence  ·  status".
            events.ItemsSource = car == null
                ? Array.Empty<string>()
                : context.Incidents.Where(i => i.CarIdx == car.CarIdx || i.CarNumber == car.Number)
                    .OrderByDescending(i => i.Time)
                    .Select(i => $"{i.DisplayTime}  {i.Type}  ·  {i.ConfidenceText}  ·  {i.Status}")
                    .ToArray();
            // Snapshot ticks call Update many times for the same car, and reloading here would
            // overwrite text the user is still typing. So a DriverNotesChanged event for the car
            // already loaded leaves the box as it is, and clearing the selection sets noteCar to
            // null and empties the box.
            if (noteCar != car?.Number)
            {
                noteCar = car?.Number;
                note.Text = car == null
                    ? ""
                    : context.DriverNotes.FirstOrDefault(n => n.CarNumber == car.Number)?.Text ?? "";
            }
        }
        // Only selections made by the user reach the context; programmatic selection from Update
        // is filtered out by syncing.
        cars.SelectionChanged += (_, _) => { if (!syncing && cars.SelectedItem is RaceCarItem selected) context.SelectedCar = selected; };
        context.SelectionChanged += Update;
        context.SnapshotChanged += _ => Update();
        context.Incidents.CollectionChanged += (_, _) => Update();
        context.DriverNotesChanged += Update;

        var cameraButton = new LocalButton { Content = "KAMERA AUF FAHRER", MinHeight = 32, Margin = new Thickness(4, 3, 0, 3) };
        // Sends a "camera" command for the selected car with camera group 1, camera 0, and shows
        // the returned message in the details line. The button is disabled during the await so
        // repeated clicks cannot queue more commands.
        cameraButton.Click += async (_, _) =>
        {
            var car = context.SelectedCar;
            if (car == null) { details.Text = "Zuerst einen Fahrer auswählen."; return; }
            cameraButton.IsEnabled = false;
            try { details.Text = (await sendReplay(new ReplayControlCommand { Action = "camera", CarNumber = car.Number, CameraGroup = 1, CameraNumber = 0 })).Message; }
            catch (Exception ex) { details.Text = "Kamerabefehl fehlgeschlagen: " + ex.Message; }
            finally { cameraButton.IsEnabled = true; }
        };
        var saveNoteButton = new LocalButton { Content = "NOTIZ SPEICHERN", MinHeight = 32, Margin = new Thickness(0, 3, 4, 3) };
        // Saves the current note text for the selected car through the injected delegate. The
        // confirmation is written to details, which the next Update (for example the next
        // snapshot) overwrites with the car summary.
        saveNoteButton.Click += async (_, _) =>
        {
            var car = context.SelectedCar;
            if (car == null) { details.Text = "Zuerst einen Fahrer auswählen."; return; }
            saveNoteButton.IsEnabled = false;
            try
            {
                await saveNote(car, note.Text);
                details.Text = "Rennleitungsnotiz gespeichert und synchronisiert.";
            }
            catch (Exception ex) { details.Text = "Notiz konnte nicht gespeichert werden: " + ex.Message; }
            finally { saveNoteButton.IsEnabled = true; }
        };

        var root = Root("FAHRERZENTRALE", "Eine Auswahl für Karte, Timing, Replay und Befehle");
        root.Children.Add(cars);
        root.Children.Add(selected);
        root.Children.Add(details);
        root.Children.Add(Label("FAHRERPROTOKOLL"));
        root.Children.Add(events);
        root.Children.Add(Label("RENNLEITUNGSNOTIZ"));
        root.Children.Add(note);
        root.Children.Add(Row(saveNoteButton, cameraButton));
        // Fills the controls once from the current context, since the subscribed events fire only
        // on later changes.
        Update();
        return Scroll(root);
    }

    /// <summary>
    /// Returns the replay workspace: transport buttons for speed and incident or lap seeking, a
    /// participant and pre-roll picker for the selected incident, camera selection, and saved
    /// replay checkpoints. Its context subscriptions follow the panel's Loaded and Unloaded events.
    /// </summary>
    public static UIElement CreateReplay(
        RaceControlWorkspaceContext context,
        IRacingRaceControlService iracing,
        Func<ReplayControlCommand, Task<(bool Sent, string Message)>> sendReplay,
        Func<IncidentItem, RaceCarItem?, CameraItem?, double, string, Task<(bool Saved, string Message)>> saveEvidence,
        WorkspaceState state)
    {
        var status = Muted("Replaysteuerung bereit · Befehle funktionieren nur außerhalb des Fahrzeugs");
        var cameras = new LocalComboBox { ItemsSource = context.Cameras, DisplayMemberPath = "DisplayName", MinHeight = 36 };
        var evidence = new LocalListBox { MinHeight = 70, MaxHeight = 150, DisplayMemberPath = "DisplayText", Margin = new Thickness(0, 4, 0, 6) };
        var evidenceNote = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 58, MaxLength = 2000, Margin = new Thickness(0, 3, 0, 5) };
        // Makes one icon button; the command factory is called on each click, so every click sends
        // a newly built ReplayControlCommand.
        Button Transport(string icon, string hint, Func<ReplayControlCommand> command)
        {
            var button = new LocalButton { MinHeight = 40, MinWidth = 30, Padding = new Thickness(4), Margin = new Thickness(0, 3, 0, 3) };
            button.Click += async (_, _) =>
            {
                button.IsEnabled = false;
                try { status.Text = (await sendReplay(command())).Message; }
                catch (Exception ex) { status.Text = "Replay-Befehl fehlgeschlagen: " + ex.Message; }
                finally { button.IsEnabled = true; }
            };
            button.ToolTip = hint;
            button.Content = TransportIcon(icon);
            return button;
        }

        var participants = new System.Collections.ObjectModel.ObservableCollection<IncidentParticipant>();
        var participantBox = new LocalComboBox { ItemsSource = participants, DisplayMemberPath = "DisplayName", MinHeight = 36 };
        // Allowed pre-roll values in seconds; the persisted value is mapped to the nearest entry.
        var preRoll = new LocalComboBox { ItemsSource = new double[] { 2, 3, 5, 8, 10, 15, 20, 30 }, MinHeight = 36 };
        // Picks the entry closest to state.ReplayPreRollSeconds. For 12 the distances to 10 and 15
        // are 2 and 3, so 10 is chosen; for 4 both 3 and 5 are one away, and since OrderBy is
        // stable the earlier value, 3, wins.
        preRoll.SelectedItem = new[] { 2d, 3d, 5d, 8d, 10d, 15d, 20d, 30d }.OrderBy(v => Math.Abs(v - state.ReplayPreRollSeconds)).First();
        // Writes the choice back into the workspace state, which the jump and save commands read
        // at click time.
        preRoll.SelectionChanged += (_, _) => { if (preRoll.SelectedItem is double value) state.ReplayPreRollSeconds = value; };
        // Set while SyncParticipants rebuilds the list; Clear, Add and the SelectedItem assignment
        // all raise SelectionChanged, which must not move context.SelectedCar.
        var syncingParticipants = false;
        participantBox.SelectionChanged += (_, _) =>
        {
            if (syncingParticipants || participantBox.SelectedItem is not IncidentParticipant participant) return;
            // A participant is matched to a live car by CarIdx or by car number; if neither
            // matches, the selected car becomes null.
            context.SelectedCar = context.Cars.FirstOrDefault(car => car.CarIdx == participant.CarIdx || car.Number == participant.CarNumber);
        };
        var openIncident = new LocalButton { Content = "AUSGEWÄHLTEN VORFALL ÖFFNEN", MinHeight = 32, Margin = new Thickness(0, 3, 0, 3) };
        var switchCamera = new LocalButton { Content = "KAMERA AUF AUSGEWÄHLTEN FAHRER", MinHeight = 32, Margin = new Thickness(0, 3, 0, 3) };
        var reopenEvidenceButton = new LocalButton { Content = "MARKIERTEN PRÜFPUNKT ERNEUT ÖFFNEN", MinHeight = 32, Margin = new Thickness(0, 3, 0, 6) };
        var saveEvidenceButton = new LocalButton { Content = "PRÜFPUNKT ÖFFNEN & SICHERN", MinHeight = 32, Margin = new Thickness(0, 3, 0, 3) };
        // Rebuilds the participant list and the evidence list for context.SelectedIncident. It
        // modifies the incident itself: a null Participants list becomes empty, and an empty list
        // with a car number is seeded with the incident's own car, so the picker always offers at
        // least that driver.
        void SyncParticipants()
        {
            syncingParticipants = true;
            participants.Clear();
            var incident = context.SelectedIncident;
            if (incident != null)
            {
                incident.Participants ??= [];
                if (incident.Participants.Count == 0 && !string.IsNullOrWhiteSpace(incident.CarNumber))
                {
                    incident.Participants.Add(new IncidentParticipant
                    {
                        CarIdx = incident.CarIdx,
                        CarNumber = incident.CarNumber,
                        DriverName = incident.DriverName
                    });
                }
                foreach (var participant in incident.Participants)
                {
                    participants.Add(participant);
                }
            }
            // Keeps the participant that matches the selected car if there is one, otherwise falls
            // back to the first entry, or to nothing when the list is empty.
            participantBox.SelectedItem =
                participants.FirstOrDefault(participant => participant.CarNumber == context.SelectedCar?.Number)
                ?? participants.FirstOrDefault();
            if (incident != null)
            {
                incident.ReplayEvidence ??= [];
            }
            // Checkpoints are shown newest first; with no selected incident the list gets an empty
            // array.
            evidence.ItemsSource = incident?.ReplayEvidence
                .OrderByDescending(item => item.CapturedAt).ToArray() ?? [];
            syncingParticipants = false;
        }

        // Refreshes the camera choice before the dropdown is shown. When the context has no
        // cameras yet, it copies them from the iRacing service, then tries to keep the previous
        // choice by group and camera number, falling back to the first camera.
        void SyncCameras()
        {
            var selected = cameras.SelectedItem as CameraItem;
            if (context.Cameras.Count == 0 && iracing.AvailableCameras.Count > 0)
            {
                context.UpdateCameras(iracing.AvailableCameras);
            }
            cameras.SelectedItem =
                context.Cameras.FirstOrDefault(camera => camera.GroupNumber == selected?.GroupNumber && camera.Number == selected?.Number)
                ?? context.Cameras.FirstOrDefault();
            // The status hint stays until another command writes status; the next dropdown open
            // tries loading again.
            if (context.Cameras.Count == 0) status.Text = "Kameraliste wird vom verbundenen iRacing-Host geladen.";
        }
        // Jumps the replay to the selected incident with the current pre-roll. It uses the
        // selected car, or the incident's car when none is selected, and camera group 1, camera 0
        // when no camera is chosen.
        openIncident.Click += async (_, _) =>
        {
            var incident = context.SelectedIncident;
            if (incident == null) { status.Text = "Zuerst einen Vorfall auswählen."; return; }
            var camera = cameras.SelectedItem as CameraItem;
            openIncident.IsEnabled = false;
            try
            {
                status.Text = (await sendReplay(new ReplayControlCommand
                {
                    Action = "jump",
                    Incident = incident,
                    CarNumber = context.SelectedCar?.Number ?? incident.CarNumber,
                    CameraGroup = camera?.GroupNumber ?? 1,
                    CameraNumber = camera?.Number ?? 0,
                    PreRollSeconds = state.ReplayPreRollSeconds
                })).Message;
            }
            catch (Exception ex) { status.Text = "Replay-Befehl fehlgeschlagen: " + ex.Message; }
            finally { openIncident.IsEnabled = true; }
        };
        // Switches the replay camera to the selected car without moving in time, with the same
        // group 1, camera 0 defaults.
        switchCamera.Click += async (_, _) =>
        {
            var car = context.SelectedCar;
            if (car == null) { status.Text = "Zuerst einen Fahrer auswählen."; return; }
            var camera = cameras.SelectedItem as CameraItem;
            switchCamera.IsEnabled = false;
            try
            {
                status.Text = (await sendReplay(new ReplayControlCommand
                {
                    Action = "camera",
                    CarNumber = car.Number,
                    CameraGroup = camera?.GroupNumber ?? 1,
                    CameraNumber = camera?.Number ?? 0
                })).Message;
            }
            catch (Exception ex) { status.Text = "Kamerabefehl fehlgeschlagen: " + ex.Message; }
            finally { switchCamera.IsEnabled = true; }
        };
        // Reopens a saved checkpoint with the car, camera and pre-roll stored in the bookmark, not
        // the current choices in the panel, so the view is reproduced as it was saved.
        reopenEvidenceButton.Click += async (_, _) =>
        {
            var incident = context.SelectedIncident;
            if (incident == null || evidence.SelectedItem is not ReplayEvidenceBookmark saved)
            {
                status.Text = "Zuerst einen gespeicherten Replay-Prüfpunkt auswählen.";
                return;
            }
            reopenEvidenceButton.IsEnabled = false;
            try
            {
                status.Text = (await sendReplay(new ReplayControlCommand
                {
                    Action = "jump",
                    Incident = incident,
                    CarNumber = saved.CarNumber,
                    CameraGroup = saved.CameraGroup,
                    CameraNumber = saved.CameraNumber,
                    PreRollSeconds = saved.PreRollSeconds
                })).Message;
            }
            catch (Exception ex) { status.Text = "Prüfpunkt konnte nicht geöffnet werden: " + ex.Message; }
            finally { reopenEvidenceButton.IsEnabled = true; }
        };
        // Jumps to the incident first and saves a checkpoint only if that command reports Sent.
        // Without a chosen camera it sends -1 for group and number, while the other jump and
        // camera buttons send 1 and 0.
        saveEvidenceButton.Click += async (_, _) =>
        {
            var incident = context.SelectedIncident;
            if (incident == null) { status.Text = "Zuerst einen Vorfall auswählen."; return; }
            var camera = cameras.SelectedItem as CameraItem;
            saveEvidenceButton.IsEnabled = false;
            try
            {
                var command = await sendReplay(new ReplayControlCommand
                {
                    Action = "jump",
                    Incident = incident,
                    CarNumber = context.SelectedCar?.Number ?? incident.CarNumber,
                    CameraGroup = camera?.GroupNumber ?? -1,
                    CameraNumber = camera?.Number ?? -1,
                    PreRollSeconds = state.ReplayPreRollSeconds
                });
                if (!command.Sent)
                {
                    status.Text = "Prüfpunkt nicht gespeichert: " + command.Message;
                    return;
                }
                // The checkpoint records the selected car, camera, pre-roll and optional note; on
                // success the note box is cleared and the list re-read from
                // incident.ReplayEvidence.
                var saved = await saveEvidence(incident, context.SelectedCar, camera, state.ReplayPreRollSeconds, evidenceNote.Text);
                status.Text = saved.Message;
                if (saved.Saved)
                {
                    evidenceNote.Clear();
                    incident.ReplayEvidence ??= [];
                    evidence.ItemsSource = incident.ReplayEvidence.OrderByDescending(item => item.CapturedAt).ToArray();
                }
            }
            catch (Exception ex) { status.Text = "Prüfpunkt konnte nicht gespeichert werden: " + ex.Message; }
            finally { saveEvidenceButton.IsEnabled = true; }
        };
        // The handlers are kept in variables so the same delegate instances can be removed with
        // -=; a new lambda would not match the ones already subscribed.
        Action selectionChanged = SyncParticipants;
        Action<IncidentItem> detailsChanged = incident =>
        {
            // Ignores detail changes for any incident other than the selected one.
            if (context.SelectedIncident?.Id != incident.Id) return;
            incident.ReplayEvidence ??= [];
            evidence.ItemsSource = incident.ReplayEvidence
                .OrderByDescending(item => item.CapturedAt).ToArray();
        };
        // Starts true because the subscriptions are added just below, before the first Loaded.
        // That makes the first SubscribeSelectionChanges a no-op instead of adding the handlers
        // twice.
        var subscribed = true;
        void UnsubscribeSelectionChanges()
        {
            if (!subscribed) return;
            context.SelectionChanged -= selectionChanged;
            context.IncidentDetailsChanged -= detailsChanged;
            subscribed = false;
        }
        void SubscribeSelectionChanges()
        {
            if (subscribed) return;
            context.SelectionChanged += selectionChanged;
            context.IncidentDetailsChanged += detailsChanged;
            subscribed = true;
            // While the panel was unloaded, selection changes went unobserved, so the lists are
            // rebuilt as soon as it is subscribed again.
            SyncParticipants();
        }
        context.SelectionChanged += selectionChanged;
        context.IncidentDetailsChanged += detailsChanged;
        cameras.DropDownOpened += (_, _) => SyncCameras();
        SyncCameras();
        SyncParticipants();
        var root = Root("REPLAY & KAMERA", "Direkte Steuerung über die iRacing-SDK");
        root.Children.Add(status);
        // Incident seek buttons use SearchIncident = true; the speed values are -2 for rewind, 0
        // for pause, 1 for normal play and 2 for fast forward.
        root.Children.Add(Row(
            Transport("previous", "Vorheriger Vorfall", () => new ReplayControlCommand { Action = "seek", Next = false, SearchIncident = true }),
            Transport("rewind", "Zurückspulen", () => new ReplayControlCommand { Action = "speed", Speed = -2 }),
            Transport("pause", "Pause", () => new ReplayControlCommand { Action = "speed", Speed = 0 }),
            Transport("play", "Abspielen", () => new ReplayControlCommand { Action = "speed", Speed = 1 }),
            Transport("forward", "Vorspulen", () => new ReplayControlCommand { Action = "speed", Speed = 2 }),
            Transport("next", "Nächster Vorfall", () => new ReplayControlCommand { Action = "seek", Next = true, SearchIncident = true })));
        // The same seek command with SearchIncident = false steps by lap instead of by incident.
        root.Children.Add(Row(
            Transport("previous", "Vorherige Runde", () => new ReplayControlCommand { Action = "seek", Next = false, SearchIncident = false }),
            Transport("next", "Nächste Runde", () => new ReplayControlCommand { Action = "seek", Next = true, SearchIncident = false })));
        root.Children.Add(Label("AUSGEWÄHLTER VORFALL · BETEILIGTER FAHRER"));
        root.Children.Add(participantBox);
        root.Children.Add(Label("REPLAY-VORLAUF IN SEKUNDEN"));
        root.Children.Add(preRoll);
        root.Children.Add(openIncident);
        root.Children.Add(Label("IRACING-KAMERA"));
        root.Children.Add(cameras);
        root.Children.Add(switchCamera);
        root.Children.Add(Label("REPLAY-PRÜFPUNKTE"));
        root.Children.Add(evidence);
        root.Children.Add(reopenEvidenceButton);
        root.Children.Add(Label("NOTIZ ZUM PRÜFPUNKT (OPTIONAL)"));
        root.Children.Add(evidenceNote);
        root.Children.Add(saveEvidenceButton);
        var output = Scroll(root);
        // A panel can be unloaded and loaded again, for example when its tab is switched, so the
        // context subscriptions are dropped and restored with it.
        output.Unloaded += (_, _) => UnsubscribeSelectionChanges();
        output.Loaded += (_, _) => SubscribeSelectionChanges();
        return output;
    }

    /// <summary>
    /// Returns the chat panel. The user picks an audience and an optional template, the text is
    /// checked and turned into an iRacing chat command by IRacingMessagePolicy, and successful
    /// sends are recorded in the automation activity log.
    /// </summary>
    public static UIElement CreateMessages(
        RaceControlWorkspaceContext context,
        Func<string, Task<(bool Sent, string Message)>> send,
        RaceAutomationService automation)
    {
        var target = new LocalComboBox { ItemsSource = new[] { "RACE CONTROL / ALLE", "PRIVAT / AUSGEWÄHLTER FAHRER", "INTERN / RENNKOMMISSION" }, SelectedIndex = 0 };
        var template = new LocalComboBox { ItemsSource = new[] { "Freie Nachricht", "Vorfall wird untersucht", "Verwarnung", "Zeitstrafe", "Drive-through", "Safety Car deployed", "Pit lane open", "Pit lane closed" }, SelectedIndex = 0 };
        var text = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 90 };
        var count = Muted("0 Zeichen");
        var status = Muted("Bereit");
        // Index 0, free message, keeps the current text; every other template replaces the whole
        // box and discards anything typed.
        template.SelectionChanged += (_, _) => text.Text = template.SelectedIndex switch
        {
            1 => "Der Vorfall wird von der Rennleitung untersucht.",
            2 => "Die Rennleitung spricht eine Verwarnung aus.",
            3 => "Die Rennleitung spricht eine Zeitstrafe aus.",
            4 => "Die Rennleitung verhängt eine Durchfahrtsstrafe.",
            5 => "Safety Car deployed.",
            6 => "Pit lane is open.",
            7 => "Pit lane is closed.",
            _ => text.Text
        };
        text.TextChanged += (_, _) =>
        {
            count.Text = $"{text.Text.Length} Zeichen";
            // The count is taken from the untrimmed text and turns orange-red at 60 characters or
            // more; at 59 it keeps the muted colour.
            count.Foreground = text.Text.Length > 59 ? Brushes.OrangeRed : (Brush)BroadcastResources.Get("Muted");
        };
        var sendButton = new LocalButton { Content = "NACHRICHT SENDEN", Style = (Style)BroadcastResources.Get("RedButton") };
        sendButton.Click += async (_, _) =>
        {
            // Surrounding whitespace is trimmed before sending; a message that is empty or
            // whitespace only is silently ignored.
            var message = text.Text.Trim();
            if (message.Length == 0) return;
            // Depends on the order of the target items: index 1, private, maps to Driver, index 2,
            // internal, maps to RaceControl, and anything else goes to All.
            var audience = target.SelectedIndex switch
            {
                1 => IRacingChatAudience.Driver,
                2 => IRacingChatAudience.RaceControl,
                _ => IRacingChatAudience.All
            };
            // The selected car number is passed for every audience; when the policy rejects the
            // input, its validation text is shown as a warning and nothing is sent.
            if (!IRacingMessagePolicy.TryBuildChatCommand(
                audience,
                context.SelectedCar?.Number,
                message,
                out var command,
                out var validation))
            {
                status.Text = validation;
                status.Foreground = (Brush)BroadcastResources.Get("Warn");
                return;
            }
            sendButton.IsEnabled = false;
            try
            {
                var result = await send(command);
                status.Text = result.Message;
                status.Foreground = (Brush)BroadcastResources.Get(result.Sent ? "Good" : "Warn");
                if (result.Sent)
                {
                    // Only sent messages are logged, with the audience label as shown in the combo
                    // box and the trimmed text.
                    automation.AddActivity($"NACHRICHT · {target.SelectedItem} · {message}");
                }
            }
            catch (Exception ex)
            {
                status.Text = "Nachricht konnte nicht gesendet werden: " + ex.Message;
                status.Foreground = (Brush)BroadcastResources.Get("Warn");
            }
            finally
            {
                sendButton.IsEnabled = true;
            }
        };
        var root = Root("NACHRICHTEN-CENTER", "Öffentlich, privat oder intern – mit Vorlagen und Protokoll");
        root.Children.Add(Label("EMPFÄNGER"));
        root.Children.Add(target);
        root.Children.Add(Label("VORLAGE"));
        root.Children.Add(template);
        root.Children.Add(text);
        root.Children.Add(count);
        root.Children.Add(sendButton);
        root.Children.Add(status);
        return Scroll(root);
    }

    /// <summary>
    /// Returns the automation panel: a sequencer tab of actions triggered by lap or session time,
    /// an auto-steward tab of incident-count rules, and the automation activity list below them.
    /// Every path that changes either list calls automation.Disarm first.
    /// </summary>
    public static UIElement CreateAutomation(WorkspaceState state, RaceAutomationService automation)
    {
        var trigger = new LocalComboBox { ItemsSource = new[] { "RUNDE", "ZEIT" }, SelectedIndex = 0 };
        var at = new TextBox { Text = "10" };
        var command = new LocalComboBox { ItemsSource = new[] { "!yellow", "!pitclose", "!pitopen", "!pacelaps +1", "/all Safety Car deployed" }, SelectedIndex = 0 };
        var actions = AutomationGrid(state.SequencerActions);
        // Starting an edit in any cell disarms the automation, just like adding or removing an
        // action.
        actions.BeginningEdit += (_, _) => automation.Disarm();
        actions.Columns.Add(new System.Windows.Controls.DataGridCheckBoxColumn { Header = "AN", Binding = new System.Windows.Data.Binding("Enabled"), Width = 45 });
        actions.Columns.Add(new LocalTextColumn { Header = "AUSLÖSER", Binding = new System.Windows.Data.Binding("Trigger"), Width = 90 });
        actions.Columns.Add(new LocalTextColumn { Header = "BEI", Binding = new System.Windows.Data.Binding("At"), Width = 55 });
        actions.Columns.Add(new LocalTextColumn { Header = "BEFEHL", Binding = new System.Windows.Data.Binding("Command"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        actions.Columns.Add(new System.Windows.Controls.DataGridCheckBoxColumn { Header = "ERLEDIGT", Binding = new System.Windows.Data.Binding("Executed"), Width = 75 });
        var activities = new LocalListBox { ItemsSource = automation.Activity, MinHeight = 100 };

        var tabs = new TabControl();
        var sequencer = Root("SEQUENCER", "Aktionen nach Runde oder Sessionzeit ausführen");
        sequencer.Children.Add(Row(trigger, at));
        sequencer.Children.Add(command);
        sequencer.Children.Add(ActionButton("AKTION HINZUFÜGEN", () =>
        {
            // The trigger value is read with the current culture, so the decimal separator follows
            // the system locale. Unparsable, infinite, NaN or negative values add nothing and give
            // no feedback; 0 is accepted.
            if (!double.TryParse(at.Text, out var due) || !double.IsFinite(due) || due < 0) return;
            automation.Disarm();
            // The description is the command text itself, or "Aktion" when no command is selected.
            state.SequencerActions.Add(new SequencerAction
            {
                Trigger = trigger.SelectedItem?.ToString() ?? "RUNDE",
                At = due,
                Command = command.SelectedItem?.ToString() ?? "!yellow",
                Description = command.SelectedItem?.ToString() ?? "Aktion"
            });
        }));
        sequencer.Children.Add(actions);
        sequencer.Children.Add(ActionButton("AKTION ENTFERNEN", () =>
        {
            automation.Disarm();
            if (actions.SelectedItem is SequencerAction action) state.SequencerActions.Remove(action);
        }));

        var steward = Root("AUTO-STEWARD", "Nur Live-Offtracks, Kontaktmeldungen und Tow mit mindestens 70 % Erkennungssicherheit. Keine Boxenmeldungen. AUTO-Befehle müssen ausdrücklich aktiviert werden.");
        var threshold = new TextBox { Text = "3" };
        var seconds = new TextBox { Text = "10" };
        var autoAction = new LocalComboBox { ItemsSource = new[] { "VORSCHLAG: PRÜFUNG", "VORSCHLAG: FULL COURSE YELLOW", "AUTO: !yellow" }, SelectedIndex = 1 };
        steward.Children.Add(Row(threshold, seconds));
        steward.Children.Add(autoAction);
        steward.Children.Add(ActionButton("REGEL HINZUFÜGEN", () =>
        {
            // Both fields must be whole numbers, the threshold at least 1 and the window from 1 to
            // 3600 seconds; otherwise nothing is added. The defaults 3 and 10 give the rule name
            // "3 Meldungen in 10s".
            if (!int.TryParse(threshold.Text, out var count) || !int.TryParse(seconds.Text, out var duration) ||
                count < 1 || duration is < 1 or > 3600) return;
            automation.Disarm();
            state.AutoStewardRules.Add(new AutoStewardRule
            {
                Name = $"{count} Meldungen in {duration}s",
                Threshold = count,
                WindowSeconds = duration,
                Action = autoAction.SelectedItem?.ToString() ?? "VORSCHLAG: PRÜFUNG",
                Enabled = true
            });
        }));
        // Rules are shown in the same grid style; the Enabled checkbox and the text columns edit
        // the AutoStewardRule objects directly.
        var rulesList = AutomationGrid(state.AutoStewardRules);
        rulesList.BeginningEdit += (_, _) => automation.Disarm();
        rulesList.Columns.Add(new System.Windows.Controls.DataGridCheckBoxColumn { Header = "AN", Binding = new System.Windows.Data.Binding("Enabled"), Width = 45 });
        rulesList.Columns.Add(new LocalTextColumn { Header = "REGEL", Binding = new System.Windows.Data.Binding("Name"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        rulesList.Columns.Add(new LocalTextColumn { Header = "ANZAHL", Binding = new System.Windows.Data.Binding("Threshold"), Width = 65 });
        rulesList.Columns.Add(new LocalTextColumn { Header = "SEK.", Binding = new System.Windows.Data.Binding("WindowSeconds"), Width = 55 });
        rulesList.Columns.Add(new LocalTextColumn { Header = "AKTION", Binding = new System.Windows.Data.Binding("Action"), Width = 190 });
        steward.Children.Add(rulesList);
        steward.Children.Add(ActionButton("REGEL ENTFERNEN", () =>
        {
            automation.Disarm();
            if (rulesList.SelectedItem is AutoStewardRule rule) state.AutoStewardRules.Remove(rule);
        }));

        tabs.Items.Add(new TabItem { Header = "SEQUENCER", Content = Scroll(sequencer) });
        tabs.Items.Add(new TabItem { Header = "AUTO-STEWARD", Content = Scroll(steward) });
        // The tabs fill the star-sized first row, and the activity list sits in a fixed 130-pixel
        // row beneath them.
        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition());
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(130) });
        layout.Children.Add(tabs);
        Grid.SetRow(activities, 1);
        layout.Children.Add(activities);
        return layout;
    }

    /// <summary>
    /// Returns the session and reporting panel. It shows live session state from snapshots, exports
    /// reports and diagnostics, and runs the live acceptance workflow: start a run, evaluate its
    /// automatic checks, record manual checks, then complete and export. The optional persist
    /// callback is called after each change to the acceptance state.
    /// </summary>
    public static UIElement CreateSessionAndReports(
        RaceControlWorkspaceContext context,
        RaceAutomationService automation,
        WorkspaceState workspaceState,
        Func<IRacingDiagnosticSnapshot> diagnosticProvider,
        Func<string> readinessReport,
        Action? persist = null,
        Func<string>? operatorNameProvider = null)
    {
        var sessionState = new LocalTextBlock { FontSize = 22, FontWeight = FontWeights.Light };
        var detail = new LocalTextBlock { TextWrapping = TextWrapping.Wrap };
        var counters = new LocalTextBlock { FontSize = 15, TextWrapping = TextWrapping.Wrap };
        var status = Muted("Berichte enthalten Vorfälle, Entscheidungen und Rennleitungsnotizen.");
        // Redraws the session header on every snapshot; open reports are incidents whose status is
        // anything other than "GESCHLOSSEN".
        context.SnapshotChanged += snapshot => {
            sessionState.Text = snapshot.SessionState.ToUpperInvariant() + " · " + snapshot.SessionFlags.ToUpperInvariant();
            detail.Text = $"{snapshot.TrackName}\nPace: {snapshot.PaceMode} · Box: {(snapshot.PitsOpen ? "OFFEN" : "GESCHLOSSEN")}";
            // Negative remaining time is clamped to zero before formatting, so 3725 seconds shows
            // as 01:02:05 and -5 as 00:00:00.
            counters.Text = $"RESTZEIT {TimeSpan.FromSeconds(Math.Max(0, snapshot.SessionTimeRemaining)):hh\\:mm\\:ss}   ·   REST-RUNDEN {snapshot.SessionLapsRemaining}" +
                $"\n{snapshot.Cars.Count} FAHRZEUGE   ·   {context.Incidents.Count(i => i.Status != "GESCHLOSSEN")} OFFENE MELDUNGEN";
        };
        // Applies the current snapshot right away, because the handler above runs only on the next
        // change.
        if (context.Snapshot != null)
        {
            var snapshot = context.Snapshot;
            sessionState.Text = snapshot.SessionState.ToUpperInvariant() + " · " + snapshot.SessionFlags.ToUpperInvariant();
            detail.Text = $"{snapshot.TrackName}\nPace: {snapshot.PaceMode} · Box: {(snapshot.PitsOpen ? "OFFEN" : "GESCHLOSSEN")}";
            counters.Text = $"RESTZEIT {TimeSpan.FromSeconds(Math.Max(0, snapshot.SessionTimeRemaining)):hh\\:mm\\:ss}   ·   REST-RUNDEN {snapshot.SessionLapsRemaining}" +
                $"\n{snapshot.Cars.Count} FAHRZEUGE   ·   {context.Incidents.Count(i => i.Status != "GESCHLOSSEN")} OFFENE MELDUNGEN";
        }
        // Writes the PDF and CSV report under Documents\Calnevo\Rennberichte and shows both paths;
        // failures are reported in status.
        var reportButton = ActionButton("PDF- UND CSV-BERICHT ERSTELLEN", () => {
            try
            {
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Calnevo", "Rennberichte");
                var result = RaceReportService.Export(folder, context, workspaceState.RaceControlLog);
                status.Text = "Erstellt:\n" + result.Pdf + "\n" + result.Csv;
            }
            catch (Exception ex)
            {
                status.Text = "Bericht konnte nicht erstellt werden: " + ex.Message;
            }
        });
        // Collects a fresh diagnostic snapshot at click time and exports it with the incidents and
        // the race-control log under Documents\Calnevo\Diagnose.
        var diagnosticButton = ActionButton("IRACING-DIAGNOSE SPEICHERN", () =>
        {
            try
            {
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Calnevo", "Diagnose");
                var path = IRacingDiagnosticReportService.Export(
                    folder,
                    diagnosticProvider(),
                    context.Incidents,
                    workspaceState.RaceControlLog);
                status.Text = "Diagnose erstellt:\n" + path;
            }
            catch (Exception ex)
            {
                status.Text = "Diagnose konnte nicht gespeichert werden: " + ex.Message;
            }
        });
        var readinessButton = ActionButton("RENNLEITUNGS-CHECK AUSFÜHREN", () =>
        {
            try
            {
                status.Text = readinessReport();
            }
            catch (Exception ex)
            {
                status.Text = "Rennleitungs-Check fehlgeschlagen: " + ex.Message;
            }
        });

        var acceptanceSummary = new LocalTextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 8, 0, 4)
        };
        // Both check grids start empty; RefreshAcceptance assigns their rows.
        var automaticChecks = AutomationGrid(Array.Empty<LiveAcceptanceCheck>());
        automaticChecks.IsReadOnly = true;
        automaticChecks.MinHeight = 155;
        automaticChecks.Columns.Add(new LocalTextColumn { Header = "STATUS", Binding = new System.Windows.Data.Binding("Status"), Width = 105 });
        automaticChecks.Columns.Add(new LocalTextColumn { Header = "AUTOMATISCHER NACHWEIS", Binding = new System.Windows.Data.Binding("Name"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        automaticChecks.Columns.Add(new LocalTextColumn { Header = "DETAIL", Binding = new System.Windows.Data.Binding("Details"), Width = new DataGridLength(1.25, DataGridLengthUnitType.Star) });
        var manualChecks = AutomationGrid(Array.Empty<LiveAcceptanceCheck>());
        manualChecks.MinHeight = 180;
        // Manual checks are edited inline: the status comes from the policy's fixed list and the
        // note is free text, both written to the check object while typing.
        manualChecks.Columns.Add(new System.Windows.Controls.DataGridComboBoxColumn
        {
            Header = "STATUS",
            ItemsSource = LiveAcceptancePolicy.ManualStatuses,
            SelectedItemBinding = new System.Windows.Data.Binding("Status") { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged },
            Width = 125
        });
        manualChecks.Columns.Add(new LocalTextColumn
        {
            Header = "SICHTPRÜFUNG",
            Binding = new System.Windows.Data.Binding("Name"),
            IsReadOnly = true,
            Width = new DataGridLength(1, DataGridLengthUnitType.Star)
        });
        manualChecks.Columns.Add(new LocalTextColumn
        {
            Header = "NOTIZ",
            Binding = new System.Windows.Data.Binding("Note") { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged },
            Width = new DataGridLength(1, DataGridLengthUnitType.Star)
        });
        // CellEditEnding fires before the edit is finished, so persist is queued on the dispatcher
        // to run after the edit completes.
        manualChecks.CellEditEnding += (_, _) => manualChecks.Dispatcher.BeginInvoke(
            new Action(() => persist?.Invoke()));

        // Splits the current run's checks into automatic and manual rows, locks the manual grid
        // once the run is complete, and shows a summary such as "AKTIV · 3/8 BESTANDEN" with the
        // start time, coloured good only when the run is complete.
        void RefreshAcceptance()
        {
            var acceptance = workspaceState.LiveAcceptance;
            automaticChecks.ItemsSource = acceptance?.Checks.Where(check => check.Automatic).ToArray() ??
                                           Array.Empty<LiveAcceptanceCheck>();
            manualChecks.ItemsSource = acceptance?.Checks.Where(check => !check.Automatic).ToArray() ??
                                        Array.Empty<LiveAcceptanceCheck>();
            manualChecks.IsReadOnly = acceptance?.IsComplete == true;
            acceptanceSummary.Text = acceptance == null
                ? "KEIN LIVE-ABNAHMELAUF GESTARTET"
                : $"{(acceptance.IsComplete ? "ABGESCHLOSSEN" : "AKTIV")} · {acceptance.Passed}/{acceptance.Required} BESTANDEN · START {acceptance.StartedAt:dd.MM. HH:mm:ss}";
            acceptanceSummary.Foreground = acceptance?.IsComplete == true
                ? (Brush)BroadcastResources.Get("Good")
                : (Brush)BroadcastResources.Get("Warn");
        }

        // Throws when no run exists; callers catch it and show the message. It evaluates the run
        // against fresh diagnostics, incidents, the log and a readiness report, then persists and
        // redraws. The result of CanComplete is used only for its status message.
        void EvaluateCurrent()
        {
            var acceptance = workspaceState.LiveAcceptance ??
                             throw new InvalidOperationException("Zuerst einen Live-Abnahmelauf starten.");
            LiveAcceptancePolicy.Evaluate(
                acceptance,
                diagnosticProvider(),
                context.Incidents,
                workspaceState.RaceControlLog,
                readinessReport());
            persist?.Invoke();
            RefreshAcceptance();
            LiveAcceptancePolicy.CanComplete(acceptance, out var completionStatus);
            status.Text = completionStatus;
        }

        (string Pdf, string Json) Export()
        {
            // Needs an existing run; writes the PDF and JSON protocol under
            // Documents\Calnevo\Live-Abnahme using a fresh diagnostic snapshot.
            var acceptance = workspaceState.LiveAcceptance ??
                             throw new InvalidOperationException("Zuerst einen Live-Abnahmelauf starten.");
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Calnevo", "Live-Abnahme");
            return LiveAcceptanceReportService.Export(
                folder,
                acceptance,
                diagnosticProvider(),
                workspaceState.RaceControlLog);
        }

        // Asks for confirmation only when an incomplete run would be replaced; a completed run, or
        // no run at all, is replaced without asking. The operator name falls back to
        // "Rennleitung".
        var startAcceptanceButton = ActionButton("NEUEN LIVE-ABNAHMELAUF STARTEN", () =>
        {
            if (workspaceState.LiveAcceptance is { IsComplete: false } active &&
                System.Windows.MessageBox.Show(
                    ModuleLanguage.Text($"Der laufende Test vom {active.StartedAt:dd.MM.yyyy HH:mm:ss} wird ersetzt. Fortfahren?"),
                    ModuleLanguage.Text("Live-Abnahme neu starten"),
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
            {
                return;
            }
            var diagnostic = diagnosticProvider();
            workspaceState.LiveAcceptance = LiveAcceptancePolicy.Start(
                operatorNameProvider?.Invoke() ?? "Rennleitung",
                diagnostic);
            persist?.Invoke();
            RefreshAcceptance();
            status.Text = "Live-Abnahmelauf gestartet. Automatische Nachweise werden aus Telemetrie und Befehlsprotokoll gesammelt.";
        });
        var evaluateAcceptanceButton = ActionButton("NACHWEISE JETZT AUSWERTEN", () =>
        {
            try { EvaluateCurrent(); }
            catch (Exception ex) { status.Text = "Live-Abnahme konnte nicht ausgewertet werden: " + ex.Message; }
        });
        // Evaluates first so completion is judged on current evidence. If Complete refuses, its
        // reason is shown and nothing is exported. The completed state is persisted before the
        // export, so it is saved even if writing the files throws.
        var completeAcceptanceButton = ActionButton("ABNAHME ABSCHLIESSEN & EXPORTIEREN", () =>
        {
            try
            {
                EvaluateCurrent();
                if (!LiveAcceptancePolicy.Complete(workspaceState.LiveAcceptance, DateTime.Now,
                        out var completionStatus))
                {
                    status.Text = completionStatus;
                    return;
                }
                persist?.Invoke();
                var files = Export();
                RefreshAcceptance();
                status.Text = "Live-Abnahme abgeschlossen:\n" + files.Pdf + "\n" + files.Json;
            }
            catch (Exception ex)
            {
                status.Text = "Live-Abnahme konnte nicht abgeschlossen werden: " + ex.Message;
            }
        });
        // Evaluates and exports an interim protocol without completing the run.
        var exportAcceptanceButton = ActionButton("ZWISCHENSTAND ALS PDF & JSON EXPORTIEREN", () =>
        {
            try
            {
                EvaluateCurrent();
                var files = Export();
                status.Text = "Abnahme-Zwischenstand erstellt:\n" + files.Pdf + "\n" + files.Json;
            }
            catch (Exception ex)
            {
                status.Text = "Abnahmeprotokoll konnte nicht gespeichert werden: " + ex.Message;
            }
        });
        // Shows the persisted run, if any, as soon as the panel is built.
        RefreshAcceptance();

        var root = Root("SESSION & BERICHT", "Livezustand, revisionssicherer Export und geführte Renntag-Abnahme");
        root.Children.Add(sessionState);
        root.Children.Add(detail);
        root.Children.Add(counters);
        root.Children.Add(readinessButton);
        root.Children.Add(reportButton);
        root.Children.Add(diagnosticButton);
        root.Children.Add(Label("LIVE-ABNAHME"));
        root.Children.Add(acceptanceSummary);
        root.Children.Add(startAcceptanceButton);
        root.Children.Add(evaluateAcceptanceButton);
        root.Children.Add(Label("AUTOMATISCHE NACHWEISE"));
        root.Children.Add(automaticChecks);
        root.Children.Add(Label("MANUELLE SICHTPRÜFUNGEN"));
        root.Children.Add(manualChecks);
        root.Children.Add(completeAcceptanceButton);
        root.Children.Add(exportAcceptanceButton);
        root.Children.Add(status);
        return Scroll(root);
    }

    /// <summary>
    /// Starts a panel with its title; the subtitle appears only as the title's tooltip.
    /// </summary>
    private static StackPanel Root(string title, string subtitle)
    {
        var stack = new StackPanel();
        stack.Children.Add(new LocalTextBlock { Text = title, FontSize = 13, FontWeight = FontWeights.SemiBold, ToolTip = subtitle, Margin = new Thickness(0, 0, 0, 8) });
        return stack;
    }
    private static TextBlock Muted(string text, Thickness? margin = null) => new LocalTextBlock { Text = text, Foreground = (Brush)BroadcastResources.Get("Muted"), TextWrapping = TextWrapping.Wrap, Margin = margin ?? new Thickness(0, 4, 0, 8) };
    private static TextBlock Label(string text) => new LocalTextBlock { Text = text, Style = (Style)BroadcastResources.Get("Label"), Margin = new Thickness(0, 10, 0, 5) };
    private static ScrollViewer Scroll(UIElement content) => new() { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    /// <summary>
    /// The callback runs synchronously on click; unlike the async buttons above, this helper adds
    /// no disabling and no exception handling, so callbacks that can fail wrap themselves in
    /// try/catch.
    /// </summary>
    private static Button ActionButton(string text, Action action)
    {
        var button = new LocalButton { Content = text, MinHeight = 32, Margin = new Thickness(0, 3, 0, 3) };
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Returns a 20×20 white vector icon from fixed path data; any unknown kind draws the play
    /// triangle.
    /// </summary>
    private static Viewbox TransportIcon(string kind)
    {
        var data = kind switch
        {
            "play" => "M 5,2 L 18,10 L 5,18 Z",
            "pause" => "M 4,2 H 9 V 18 H 4 Z M 13,2 H 18 V 18 H 13 Z",
            "rewind" => "M 18,2 L 10,10 L 18,18 Z M 10,2 L 2,10 L 10,18 Z",
            "forward" => "M 2,2 L 10,10 L 2,18 Z M 10,2 L 18,10 L 10,18 Z",
            "previous" => "M 3,2 H 5 V 18 H 3 Z M 18,2 L 7,10 L 18,18 Z",
            "next" => "M 17,2 H 19 V 18 H 17 Z M 4,2 L 15,10 L 4,18 Z",
            _ => "M 5,2 L 18,10 L 5,18 Z"
        };
        return new Viewbox
        {
            Width = 20,
            Height = 20,
            Stretch = System.Windows.Media.Stretch.Uniform,
            Child = new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse(data),
                Fill = Brushes.White,
                Stretch = System.Windows.Media.Stretch.Uniform
            }
        };
    }
    /// <summary>
    /// Columns are supplied by each caller because auto-generation is off; the grid neither adds
    /// nor deletes rows itself, so list changes go through the panel buttons.
    /// </summary>
    private static DataGrid AutomationGrid(System.Collections.IEnumerable source) => new()
    {
        ItemsSource = source,
        AutoGenerateColumns = false,
        CanUserAddRows = false,
        CanUserDeleteRows = false,
        HeadersVisibility = DataGridHeadersVisibility.Column,
        GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
        Background = (Brush)BroadcastResources.Get("Panel"),
        RowBackground = new SolidColorBrush(Color.FromRgb(17, 17, 17)),
        AlternatingRowBackground = new SolidColorBrush(Color.FromRgb(27, 27, 27)),
        MinHeight = 130,
        Margin = new Thickness(0, 8, 0, 8)
    };
    /// <summary>
    /// Lays controls side by side in equal star columns and replaces their margins so neighbours
    /// are 8 pixels apart with no outer gap. For three controls the margins become (0,0,4,0),
    /// (4,0,4,0) and (4,0,0,0).
    /// </summary>
    private static Grid Row(params FrameworkElement[] controls)
    {
        var grid = new Grid { Margin = new Thickness(0, 2, 0, 4) };
        for (var i = 0; i < controls.Length; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            controls[i].Margin = new Thickness(i == 0 ? 0 : 4, 0, i == controls.Length - 1 ? 0 : 4, 0);
            Grid.SetColumn(controls[i], i);
            grid.Children.Add(controls[i]);
        }
        return grid;
    }
}
