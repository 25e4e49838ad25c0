/*
 * Drives the room-collaboration and investigation side of the broadcast workspace. It rebuilds
 * incident evidence panels, builds the remote-command safety switch and the host-only member
 * controls, and sends room messages for capability, camera catalog, driver selection and detected
 * incidents. Most button handlers run through RunUiAction, which turns any exception into an
 * activity line, a race-control log entry and a message box; background work goes through
 * QueueGuardedTask, which only logs. Shared flags such as _remoteCommandsEnabled, _roomEntryBusy,
 * _demoRoomActive and _applyingRemoteSelection gate what each handler may do. Saved workspace
 * state is loaded with missing collections filled in, or replaced by six default scenes.
 */
using Calnevo.Localization;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using SVappsLAB.iRacingTelemetrySDK;
using System.Media;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Vortice.Direct3D11;
using Vortice.DXGI;
using ControlHorizontalAlignment = System.Windows.HorizontalAlignment;
using ControlPanel = System.Windows.Controls.Panel;
using ControlVerticalAlignment = System.Windows.VerticalAlignment;
using MediaColor = System.Windows.Media.Color;
using Color = System.Windows.Media.Color;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using Clipboard = System.Windows.Clipboard;
using UserControl = System.Windows.Controls.UserControl;
using Button = System.Windows.Controls.Button;
using Orientation = System.Windows.Controls.Orientation;
using TextBox = System.Windows.Controls.TextBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using CheckBox = System.Windows.Controls.CheckBox;
using Slider = System.Windows.Controls.Slider;
using ListViewItem = System.Windows.Controls.ListViewItem;
using Image = System.Windows.Controls.Image;
using Panel = System.Windows.Controls.Panel;
using ToolTip = System.Windows.Controls.ToolTip;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using TabControl = System.Windows.Controls.TabControl;
using TabItem = System.Windows.Controls.TabItem;
using GroupBox = System.Windows.Controls.GroupBox;
using FontFamily = System.Windows.Media.FontFamily;
using FontWeights = System.Windows.FontWeights;
using FontStyles = System.Windows.FontStyles;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;
using TextWrapping = System.Windows.TextWrapping;
using TextTrimming = System.Windows.TextTrimming;
using CornerRadius = System.Windows.CornerRadius;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Ellipse = System.Windows.Shapes.Ellipse;
using Line = System.Windows.Shapes.Line;
using Polyline = System.Windows.Shapes.Polyline;
using Polygon = System.Windows.Shapes.Polygon;
using Path = System.Windows.Shapes.Path;
using Binding = System.Windows.Data.Binding;
using RelativeSource = System.Windows.Data.RelativeSource;
using Style = System.Windows.Style;
using StyleSelector = System.Windows.Controls.StyleSelector;
using Setter = System.Windows.Setter;
using Trigger = System.Windows.Trigger;
using Run = System.Windows.Documents.Run;
using Thickness = System.Windows.Thickness;
using GridLength = System.Windows.GridLength;
using GridUnitType = System.Windows.GridUnitType;
using RoutedEventArgs = System.Windows.RoutedEventArgs;
using RoutedEventHandler = System.Windows.RoutedEventHandler;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using SelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
using SelectionChangedEventHandler = System.Windows.Controls.SelectionChangedEventHandler;
using TextChangedEventArgs = System.Windows.Controls.TextChangedEventArgs;
using TextChangedEventHandler = System.Windows.Controls.TextChangedEventHandler;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDrop = System.Windows.DragDrop;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;

namespace DalraTor
{
    public partial class BroadcastWorkspace : UserControl
    {
        /// <summary>
        /// Refreshes all incident-bound evidence and investigation panels. Race-control
        /// incidents and driver notes intentionally use the same underlying collections.
        /// </summary>
        private void RefreshInvestigation(IncidentItem item)
        {
            // Notes and evidence are not filled in when the workspace loads, so all three
            // collections are created here on demand and callers may pass any incident without
            // checking them first.
            item.InvestigationNotes ??= new();
            item.ReplayEvidence ??= new();
            item.Participants ??= new();
            // Both lists receive sorted array snapshots, newest first, rather than the live
            // collections, so a note or evidence item added later only shows after this method
            // runs again.
            _investigationNotesList.ItemsSource = item.InvestigationNotes
                .OrderByDescending(note => note.Time)
                .ToArray();
            _replayEvidenceList.ItemsSource = item.ReplayEvidence
                .OrderByDescending(evidence => evidence.CapturedAt)
                .ToArray();
            // Participants are joined by display name, so two participants "A" and "B" become "A ·
            // B"; an empty list shows a placeholder instead.
            _investigationParticipantsText.Text = item.Participants.Count == 0
                ? "Keine Beteiligten zugeordnet"
                : string.Join(" · ", item.Participants.Select(participant => participant.DisplayName));
            _raceContext.NotifyIncidentDetailsChanged(item);
            // Only visible extra workspace windows are refreshed here; hidden windows receive no
            // call.
            foreach (RaceWorkspaceWindow window in _raceWorkspaceWindows.Where(window => window.IsVisible))
            {
                window.RefreshIncidentDetails(item);
            }
        }

        private void SetupRemoteSafetyUi()
        {
            // Checking the toggle only sets the flag, logs and announces capability; unchecking
            // routes through DisableRemoteCommands, which skips its manual reason when commands
            // are already off.
            _remoteCommandsToggle.Style = (Style)FindResource("ControlSwitch");
            _remoteCommandsToggle.Checked += (_, _) =>
            {
                _remoteCommandsEnabled = true;
                AddActivity("FERNBEFEHLE · aktiviert");
                _ = PublishIRacingCapabilityAsync();
            };
            _remoteCommandsToggle.Unchecked += (_, _) => DisableRemoteCommands("manuell gesperrt");

            var emergency = new LocalButton
            {
                Content = "FERNBEFEHLE SOFORT SPERREN",
                Style = (Style)FindResource("RedButton"),
                Margin = new Thickness(14, 0, 0, 0),
                Padding = new Thickness(12, 6, 12, 6)
            };
            // Unchecking first raises the toggle's Unchecked handler, which disables with the
            // manual reason if the toggle was on. The second call always runs because its reason
            // differs. From an enabled state an emergency therefore logs two lines and publishes
            // capability twice; from a disabled state it still logs and publishes once.
            emergency.Click += (_, _) =>
            {
                _remoteCommandsToggle.IsChecked = false;
                DisableRemoteCommands("Not-Aus ausgelöst");
            };
            var safetyPanel = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
            safetyPanel.Children.Add(_remoteCommandsToggle);
            safetyPanel.Children.Add(new LocalTextBlock
            {
                Text = "FERNBEFEHLE VOM TEAM",
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            safetyPanel.Children.Add(emergency);
            RemoteSafetyActions.Children.Add(safetyPanel);

            // Two-column grid: the role box stretches in the first column and the apply button
            // sizes to its content in the second.
            var roleManagement = new Grid();
            roleManagement.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            roleManagement.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _roomMemberRoleBox.MinWidth = 0;
            _roomMemberRoleBox.Height = 32;
            _roomMemberRoleBox.Padding = new Thickness(9, 4, 9, 4);
            _roomMemberRoleBox.FontSize = 12;
            // Selecting a member copies its role and name into the editor through
            // RoomMember_SelectionChanged.
            _roomMemberBox.SelectionChanged += RoomMember_SelectionChanged;

            var roleBoxPanel = new StackPanel();
            roleBoxPanel.Children.Add(new LocalTextBlock { Text = "ROLLE", Style = (Style)FindResource("Label"), Margin = new Thickness(0, 0, 0, 5) });
            roleBoxPanel.Children.Add(_roomMemberRoleBox);
            roleManagement.Children.Add(roleBoxPanel);

            var applyRole = new LocalButton
            {
                Content = "ÜBERNEHMEN",
                Height = 32,
                VerticalAlignment = ControlVerticalAlignment.Bottom,
                Padding = new Thickness(10, 4, 10, 4),
                ToolTip = "Ausgewähltem Mitglied diese Rolle zuweisen"
            };
            Grid.SetColumn(applyRole, 1);
            // Checks run in order: demo mode handles the change locally, then a connection is
            // required, then ownership, then both a member and a role must be selected. A missing
            // selection returns without any message.
            applyRole.Click += (_, _) => RunUiAction(async () =>
            {
                if (_demoRoomActive)
                {
                    AssignDemoRole();
                    MemberEditorPopup.IsOpen = false;
                    return;
                }
                if (!_room.IsConnected)
                {
                    MessageBox.Show(ModuleLanguage.Text("Zuerst mit einem Internetraum verbinden."),
                        ModuleLanguage.Text("Keine Raumverbindung"));
                    return;
                }
                if (!_room.IsOwner)
                {
                    MessageBox.Show(ModuleLanguage.Text("Nur der Raum-Host kann Rollen zuweisen."),
                        ModuleLanguage.Text("Keine Berechtigung"));
                    return;
                }
                if (_roomMemberBox.SelectedItem is not RoomParticipant member ||
                    _roomMemberRoleBox.SelectedItem is not string role)
                {
                    return;
                }
                // A send failure propagates to RunUiAction, so the popup below stays open and the
                // error is shown; it closes only after the role-change message has been sent.
                await _room.SendAsync(new RoomMessage
                {
                    Type = "role-change",
                    Sender = OperatorNameBox.Text.Trim(),
                    TargetId = member.Id,
                    NewRole = role,
                    Text = $"{member.Name} erhält die Rolle {role}."
                });
                MemberEditorPopup.IsOpen = false;
            }, "Rolle zuweisen");
            roleManagement.Children.Add(applyRole);
            OwnerRoomActions.Children.Add(roleManagement);

            var chooseDriverHost = new LocalButton
            {
                Content = "ALS IRACING-HOST FESTLEGEN",
                Margin = new Thickness(0, 8, 0, 0),
                Padding = new Thickness(10, 5, 10, 5)
            };
            // Same guard order as role assignment, plus the chosen member must report a live
            // simulator connection. Unlike the role path, this handler leaves the editor popup
            // open after sending.
            chooseDriverHost.Click += (_, _) => RunUiAction(async () =>
            {
                if (_demoRoomActive)
                {
                    SelectDemoIRacingHost();
                    return;
                }
                if (!_room.IsConnected)
                {
                    MessageBox.Show(ModuleLanguage.Text("Zuerst mit einem Internetraum verbinden."),
                        ModuleLanguage.Text("Keine Raumverbindung"));
                    return;
                }
                if (!_room.IsOwner)
                {
                    MessageBox.Show(ModuleLanguage.Text("Nur der Raum-Host kann den iRacing-Befehlsrechner festlegen."),
                        ModuleLanguage.Text("Keine Berechtigung"));
                    return;
                }
                if (_roomMemberBox.SelectedItem is not RoomParticipant member)
                {
                    return;
                }
                if (!member.IRacingConnected)
                {
                    MessageBox.Show(ModuleLanguage.Text($"{member.Name} meldet aktuell keine iRacing-Verbindung."),
                        ModuleLanguage.Text("iRacing nicht bereit"));
                    return;
                }
                await _room.SendAsync(new RoomMessage
                {
                    Type = "iracing-host-change",
                    Sender = OperatorNameBox.Text.Trim(),
                    TargetId = member.Id,
                    Text = $"{member.Name} ist jetzt der iRacing-Befehlsrechner."
                });
            }, "iRacing-Host festlegen");
            OwnerRoomActions.Children.Add(chooseDriverHost);

            // The call below sets the button's initial text, enabled state and visibility.
            _resumeRoomButton.Click += (_, _) => RunUiAction(
                ResumeLastRoomAsync,
                "Arbeitsraum wiederaufnehmen");
            ResumeRoomActions.Children.Add(_resumeRoomButton);
            UpdateResumeRoomButton();
        }

        /// <summary>
        /// Copies a roster click into the member box, which in turn raises
        /// RoomMember_SelectionChanged.
        /// </summary>
        private void RoomRoster_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (RoomRosterList.SelectedItem is RoomParticipant member)
            {
                _roomMemberBox.SelectedItem = member;
            }
        }

        private void RoomMember_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_roomMemberBox.SelectedItem is not RoomParticipant member)
            {
                return;
            }
            // The reference check stops the two selection handlers from writing a selection back
            // when both already show the same member.
            if (!ReferenceEquals(RoomRosterList.SelectedItem, member))
            {
                RoomRosterList.SelectedItem = member;
            }
            _roomMemberRoleBox.SelectedItem = member.Role;
            MemberEditorName.Text = member.Name;
        }

        private void MemberSettings_Click(object sender, RoutedEventArgs e)
        {
            // Only buttons whose DataContext is a room participant open the editor; other senders
            // are ignored.
            if (sender is not Button { DataContext: RoomParticipant member })
            {
                return;
            }
            // Marking the event handled keeps the click from reaching parent elements. The editor
            // is opened later at Input priority, so the current click finishes first.
            e.Handled = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Input, () => OpenMemberEditor(member));
        }

        private void OpenMemberEditor(RoomParticipant member)
        {
            // Conditions are checked again at dispatch time because the view, connection or roster
            // may have changed since the click. Outside demo mode only a connected room owner may
            // edit, and a member no longer in the roster is ignored.
            if (_shutdownInProgress || TeamView.Visibility != Visibility.Visible ||
                (!_demoRoomActive && (!_room.IsConnected || !_room.IsOwner)) ||
                !RoomRosterList.Items.Contains(member))
            {
                return;
            }
            _roomMemberBox.SelectedItem = member;
            _roomMemberRoleBox.SelectedItem = member.Role;
            MemberEditorName.Text = member.Name;
            // The remove button appears only in demo mode and never for the owner.
            RemoveMemberButton.Visibility = _demoRoomActive && !member.IsOwner
                ? Visibility.Visible
                : Visibility.Collapsed;
            MemberEditorPopup.IsOpen = true;
        }

        private void CloseMemberEditor_Click(object sender, RoutedEventArgs e) => MemberEditorPopup.IsOpen = false;

        private void UpdateResumeRoomButton()
        {
            // The placeholder text is not visible in practice, because the button is collapsed
            // whenever no resume info exists.
            _resumeRoomButton.Content = _roomResumeInfo is null
                ? "KEIN GESICHERTER ARBEITSRAUM"
                : $"LETZTEN RAUM {_roomResumeInfo.RoomCode} FORTSETZEN";
            // For example, with saved info while a room connection is already open, the button
            // shows the room code but stays disabled.
            _resumeRoomButton.IsEnabled = _roomResumeInfo is not null && !_room.IsConnected && !_roomEntryBusy;
            _resumeRoomButton.Visibility = _roomResumeInfo is null ? Visibility.Collapsed : Visibility.Visible;
        }

        private async Task ResumeLastRoomAsync()
        {
            // These cases return silently, while missing resume data throws so that RunUiAction
            // reports it.
            if (_demoRoomActive || _roomEntryBusy || _room.HasActiveRoomSession)
            {
                return;
            }
            RoomResumeInfo info = _roomResumeInfo
                ?? throw new InvalidOperationException("Es sind keine gültigen Wiederaufnahmedaten gespeichert.");
            // The busy flag and the disabled entry panel block a second join or resume while this
            // one is awaited.
            _roomEntryBusy = true;
            RoomEntryPanel.IsEnabled = false;
            try
            {
                ResetRoomParticipantTracking();
                ServerAddressBox.Text = info.ServerUrl;
                RoomCodeBox.Text = info.RoomCode;
                AccessCodeBox.Text = info.AccessCode;
                OperatorNameBox.Text = info.Name;
                // Role text is matched case-insensitively against the combo items; with no match,
                // the current role selection is kept.
                ComboBoxItem? matchingRole = RoleBox.Items.OfType<ComboBoxItem>().FirstOrDefault(item =>
                    string.Equals(item.Content?.ToString(), info.Role, StringComparison.OrdinalIgnoreCase));
                if (matchingRole is not null)
                {
                    RoleBox.SelectedItem = matchingRole;
                }
                RoomStatusText.Text = $"RAUM {info.RoomCode} WIRD WIEDERHERGESTELLT …";
                await _room.ResumeRoomAsync(info);
                RefreshRoomPresentation();
                AddActivity($"Arbeitsraum {info.RoomCode} nach Neustart fortgesetzt");
            }
            catch
            {
                // On any failure the partial session is stopped and the entered flag cleared
                // before rethrowing, so the caller still shows the error.
                await _room.StopAsync();
                _roomEntered = false;
                RefreshRoomPresentation();
                throw;
            }
            finally
            {
                // Runs on success and on failure alike, re-enabling entry and recomputing the
                // resume button from the new connection state.
                _roomEntryBusy = false;
                RoomEntryPanel.IsEnabled = true;
                UpdateResumeRoomButton();
            }
        }

        private async Task PublishIRacingCapabilityAsync()
        {
            if (!_room.IsConnected)
            {
                return;
            }
            // Send failures are swallowed, so toggling remote commands or an emergency stop is
            // never interrupted by a failed announcement.
            try
            {
                await _room.SendAsync(new RoomMessage
                {
                    Type = "iracing-capability",
                    Sender = OperatorNameBox.Text.Trim(),
                    IRacingConnected = _iracing.IsConnected,
                    RemoteCommandsEnabled = _remoteCommandsEnabled,
                    Text = _iracing.IsConnected
                        ? "iRacing-Befehle sind auf diesem Rechner bereit."
                        : "iRacing ist auf diesem Rechner nicht verbunden."
                });
            }
            catch
            {
            }
        }

        private async Task PublishCameraCatalogAsync()
        {
            // Only the room's designated simulator host with a live connection publishes its
            // camera list.
            if (!_room.IsConnected || !_room.IsIRacingHost || !_iracing.IsConnected)
            {
                return;
            }
            // At most 1,000 cameras are sent. A signature built per camera from group number,
            // camera number, group name and camera name, such as "1:2:Group:Cam|1:3:Group:Cam2",
            // suppresses resending an unchanged list.
            CameraItem[] cameras = _iracing.AvailableCameras.Take(1_000).ToArray();
            string signature = string.Join('|', cameras.Select(camera =>
                $"{camera.GroupNumber}:{camera.Number}:{camera.GroupName}:{camera.Name}"));
            if (signature == _lastPublishedCameraCatalog)
            {
                return;
            }
            await _room.SendAsync(new RoomMessage
            {
                Type = "camera-catalog",
                Sender = OperatorNameBox.Text.Trim(),
                Cameras = cameras.ToList(),
                Text = $"{cameras.Length} iRacing-Kameras synchronisiert"
            });
            // The signature is stored only after a successful send, so a failed send is tried
            // again on the next call.
            _lastPublishedCameraCatalog = signature;
        }

        private async Task SynchronizeDriverSelectionAsync()
        {
            // While _applyingRemoteSelection is set, no message is sent, whatever the connection
            // or selection.
            if (_applyingRemoteSelection)
            {
                return;
            }
            if (_room.IsConnected && _raceContext.SelectedCar is not null)
            {
                // Sends the car number and the selected incident's id, or an empty string when no
                // incident is selected. Without a connection or a selected car, nothing happens.
                await _room.SendAsync(new RoomMessage
                {
                    Type = "driver-selection",
                    Sender = OperatorNameBox.Text.Trim(),
                    CarNumber = _raceContext.SelectedCar.Number,
                    IncidentId = _raceContext.SelectedIncident?.Id ?? string.Empty,
                    Text = "Untersuchungsauswahl synchronisiert"
                });
            }
        }

        private void EnsureCollaborativeConnection()
        {
            // Throws only when a session exists but is currently disconnected; with no session at
            // all the caller proceeds. When called inside a UI action, this text appears in the
            // message box.
            if (_room.HasActiveRoomSession && !_room.IsConnected)
            {
                throw new InvalidOperationException(
                    "Der Internetraum wird gerade neu verbunden. Die Aktion wurde nicht lokal vorgetäuscht. "
                    + "Bitte nach der sichtbaren Wiederverbindung erneut ausführen.");
            }
        }

        private async Task FlushPendingDetectedIncidentsAsync()
        {
            if (!_room.IsConnected || _pendingDetectedIncidents.Count == 0)
            {
                return;
            }
            // The values are copied first because entries are removed from the dictionary inside
            // the loop.
            foreach (IncidentItem incident in _pendingDetectedIncidents.Values.ToArray())
            {
                // If a send throws, incidents already sent have been removed, the rest stay
                // pending, and the count update and save below are skipped.
                await _room.SendAsync(new RoomMessage
                {
                    Type = "incident",
                    Sender = "iRacing Live",
                    Text = incident.Type + ": " + incident.Cars,
                    Incident = incident
                });
                // The id check prevents a duplicate when the incident is already listed; new
                // incidents go to the top.
                if (!_state.Incidents.Any(existing => existing.Id == incident.Id))
                {
                    _state.Incidents.Insert(0, incident);
                }
                _pendingDetectedIncidents.Remove(incident.Id);
            }
            UpdateIncidentCount();
            SaveWorkspace(true);
        }

        /// <summary>
        /// Being async void, this can be attached to event handlers directly. Because
        /// ExecuteUiActionAsync catches every exception, nothing escapes the void method.
        /// </summary>
        private async void RunUiAction(Func<Task> action, string operation)
        {
            await ExecuteUiActionAsync(action, operation);
        }

        private async Task ExecuteUiActionAsync(Func<Task> action, string operation)
        {
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                // Each failure is recorded three ways: as an activity line with the upper-cased
                // operation, as a race-control log entry keyed by a fresh GUID in N format (32 hex
                // digits, no hyphens) so each entry gets its own key, and as a message box.
                AddActivity($"{operation.ToUpperInvariant()} FEHLGESCHLAGEN · {ex.Message}");
                RecordRaceControlLog($"ui-error:{Guid.NewGuid():N}", "SYSTEM", "FEHLER", $"{operation}: {ex.Message}");
                MessageBox.Show(ModuleLanguage.Text(ex.Message), ModuleLanguage.Text($"{operation} fehlgeschlagen"));
            }
        }

        private void QueueGuardedTask(Func<Task> action, string operation)
        {
            // The task is started and discarded; ObserveGuardedTaskAsync handles its failure, so
            // no exception is left unobserved.
            _ = ObserveGuardedTaskAsync(action, operation);
        }

        private async Task ObserveGuardedTaskAsync(Func<Task> action, string operation)
        {
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                // Once dispatcher shutdown has begun, failures are dropped, since a UI-thread
                // callback could no longer run.
                if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                {
                    return;
                }
                // The action may resume off the UI thread, so the error is logged through the
                // dispatcher. Unlike the UI path, no message box is shown.
                await Dispatcher.InvokeAsync(() =>
                {
                    AddActivity($"{operation.ToUpperInvariant()} FEHLGESCHLAGEN · {ex.Message}");
                    RecordRaceControlLog($"background-error:{Guid.NewGuid():N}", "SYSTEM", "FEHLER", $"{operation}: {ex.Message}");
                });
            }
        }

        private void DisableRemoteCommands(string reason)
        {
            // Only a repeated manual lock is ignored; every other reason, such as the emergency
            // stop, logs and publishes even when commands are already off.
            if (!_remoteCommandsEnabled && reason == "manuell gesperrt")
            {
                return;
            }
            _remoteCommandsEnabled = false;
            AddActivity($"FERNBEFEHLE · {reason}");
            _ = PublishIRacingCapabilityAsync();
        }

        private void SelectTimingDriver(object row)
        {
            // Reads a Number property by reflection, so any row type that exposes one works. A
            // null row, a missing property or a blank value leaves the selection unchanged.
            string? number = row?.GetType().GetProperty("Number")?.GetValue(row)?.ToString();
            if (!string.IsNullOrWhiteSpace(number))
            {
                // A number with no matching car sets the selection to null; for example, "99" does
                // this when no car carries that number.
                _raceContext.SelectedCar = _raceContext.Cars.FirstOrDefault(c => c.Number == number);
            }
        }

        private void EnsureAdvancedLayout(string key, double x, double y, double width, double height)
        {
            // TryAdd only seeds a default: a layout already present under the key, such as one
            // restored from the saved file, is kept unchanged.
            _state.RaceControlLayout.AdvancedWidgets.TryAdd(key, new WidgetLayoutState
            {
                X = x,
                Y = y,
                Width = width,
                Height = height
            });
        }

        private void AddAdvancedToggle(Panel toolbar, string key, string label)
        {
            // The widget key travels in Tag, so the shared handler can tell which widget was
            // toggled.
            var toggle = new LocalToggleButton
            {
                Content = label,
                Tag = key,
                Style = (Style)FindResource("WorkspaceToolbarToggle")
            };
            // One handler serves both checking and unchecking.
            toggle.Checked += RaceWidgetToggle_Changed;
            toggle.Unchecked += RaceWidgetToggle_Changed;
            toolbar.Children.Add(toggle);
            // Registering under an existing key replaces the earlier toggle in the lookup.
            _advancedWidgetToggles[key] = toggle;
        }

        private WorkspaceState LoadOrCreateWorkspace()
        {
            // A file is accepted only if it loads and has at least one scene; otherwise a fresh
            // workspace is built below.
            if (WorkspacePersistence.TryLoad(_savePath, (WorkspaceState state) => state.Scenes.Count > 0, out WorkspaceState? loaded) && loaded is not null)
            {
                // Collections missing from older files are created so later code can use them
                // without null checks.
                loaded.DriverNotes ??= new ObservableCollection<DriverNote>();
                loaded.SequencerActions ??= new ObservableCollection<SequencerAction>();
                loaded.AutoStewardRules ??= new ObservableCollection<AutoStewardRule>();
                loaded.RaceControlLog ??= new ObservableCollection<RaceControlLogEntry>();
                if (loaded.LiveAcceptance is { } liveAcceptance)
                {
                    liveAcceptance.Checks ??= new ObservableCollection<LiveAcceptanceCheck>();
                    // Automated checks cannot be loaded from an older or overwritten file.
                    foreach (LiveAcceptanceCheck check in loaded.LiveAcceptance.Checks)
                    {
                        // Any status outside the manual set is reset to OFFEN, and missing details
                        // and notes get defaults.
                        if (!LiveAcceptancePolicy.ManualStatuses.Contains(check.Status, StringComparer.Ordinal))
                        {
                            check.Status = "OFFEN";
                        }
                        check.Details ??= "Noch nicht geprüft";
                        check.Note ??= string.Empty;
                    }
                }
                loaded.RaceControlLayout ??= new RaceControlLayoutSettings();
                loaded.RaceControlLayout.IncidentFilters ??= new IncidentFilterSettings();
                loaded.RaceControlLayout.AdvancedWidgets ??= new Dictionary<string, WidgetLayoutState>();
                loaded.RaceControlLayout.AdditionalWorkspaces ??= new Dictionary<int, RaceWorkspaceLayoutState>();
                // Each additional workspace also gets its widget dictionary and incident filters.
                foreach (RaceWorkspaceLayoutState workspace in loaded.RaceControlLayout.AdditionalWorkspaces.Values)
                {
                    workspace.Widgets ??= new Dictionary<string, WidgetLayoutState>();
                    workspace.IncidentFilters ??= new IncidentFilterSettings();
                }
                // Only participants, votes and audit trail are filled here; notes and evidence are
                // created later in RefreshInvestigation.
                foreach (IncidentItem incident in loaded.Incidents)
                {
                    incident.Participants ??= new List<IncidentParticipant>();
                    incident.Votes ??= new List<StewardVote>();
                    incident.AuditTrail ??= new List<IncidentAuditEntry>();
                }
                return loaded;
            }
            // The default workspace holds six scenes in this order, and only the race scene is
            // created with the flag set to true.
            return new WorkspaceState
            {
                Scenes =
                {
                    CreateScene("Vorbericht", false),
                    CreateScene("Startaufstellung", false),
                    CreateScene("Rennen", true),
                    CreateScene("Safety-Car", false),
                    CreateScene("Wiederholung", false),
                    CreateScene("Ergebnisse", false)
                }
            };
        }
    }
}
