/*
 * Nested helper classes of BroadcastWorkspace hold the state and callbacks that event handlers,
 * timers and widgets need. Each holds a reference to the workspace and reads or changes its
 * fields. Room-service callbacks, which may arrive off the UI thread, pass their UI work through
 * the workspace Dispatcher before touching controls. Timer ticks forward to workspace methods. The
 * operations-window scope builds the race-control window once, hides it instead of closing it, and
 * builds each section view on first use, then keeps it in a cache.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using Calnevo.Localization;

namespace DalraTor;

public partial class BroadcastWorkspace : UserControl
{
    /// <summary>
    /// Stateless callbacks shared through the single Instance, so handlers that need no captured
    /// values can all reuse them.
    /// </summary>
    private sealed class SharedLambdas
    {
        public static readonly BroadcastWorkspace.SharedLambdas Instance = new BroadcastWorkspace.SharedLambdas();
        public SharedLambdas()
        {
        }
        /// <summary>
        /// Used as the incident provider for the flag widgets in operations section 1, so commands
        /// sent from there carry no incident.
        /// </summary>
        internal IncidentItem NoIncident()
        {
            return null;
        }

        internal string FormatParticipant(IncidentParticipant p)
        {
            return "#" + p.CarNumber + " " + p.DriverName;
        }

        internal DateTime AuditTime(IncidentAuditEntry a)
        {
            return a.Time;
        }

        internal string AuditText(IncidentAuditEntry a)
        {
            return a.DisplayText;
        }

        internal LocalComboBoxItem CreateComboItem((string Value, string Label) c)
        {
            return new LocalComboBoxItem(){Tag = c.Value, Content = c.Label};
        }

        /// <summary>
        /// Turns a zero-based index into a two-digit display number: index 0 gives "01" and index
        /// 11 gives "12". From index 99 on, the number has three digits.
        /// </summary>
        internal (string Nr, string Name) CreateSceneEntry(BroadcastScene s, int i)
        {
            return new((i + 1).ToString("00"), s.Name);
        }

        internal bool AlwaysTrue()
        {
            return true;
        }

        /// <summary>
        /// Points on a circle of radius 0.37 around (0.5, 0.5) in normalized map space. Each step
        /// of i adds 2 degrees, so i from 0 to 180 closes the loop. For example, i = 45 gives angle
        /// π/2 and the point (0.5, 0.87).
        /// </summary>
        internal MapPoint CreateFallbackTrackPoint(int i)
        {
            return new(0.5 + Math.Cos(i * Math.PI / 90d) * 0.37, 0.5 + Math.Sin(i * Math.PI / 90d) * 0.37);
        }

        /// <summary>
        /// Keeps an incident only if it has a positive lap distance and its time lies less than 10
        /// minutes before the local clock. Incidents at distance 0 are left out.
        /// </summary>
        internal bool IsRecentLocatedIncident(IncidentItem i)
        {
            return i.LapDistance > 0d && DateTime.Now - i.Time < TimeSpan.FromMinutes(10);
        }
    }
    /// <summary>
    /// Shared by the room-service callbacks below; startServices is also read by
    /// WorkspaceRestoreScope.
    /// </summary>
    private sealed class RoomServiceScope
    {
        public BroadcastWorkspace workspace;
        public bool startServices;
        public RoomServiceScope()
        {
        }

        internal bool IsLiveScene(BroadcastScene scene)
        {
            return scene.Id == workspace._state.LiveBroadcastSceneId;
        }

        internal bool IsSelectedScreen(BroadcastScreenSource source)
        {
            return source.DeviceName == workspace._state.BroadcastScreenDeviceName;
        }

        /// <summary>
        /// Uses BeginInvoke, so the room service is not blocked while the status text and buttons
        /// update on the UI thread.
        /// </summary>
        internal void OnRoomStatusChanged(string s)
        {
            workspace.Dispatcher.BeginInvoke(new Action(() =>
            {
                workspace.RoomStatusText.Text = s;
                workspace.UpdateResumeRoomButton();
                workspace.RefreshRoomPresentation();
                // After a connection comes up, capability, camera catalog and incidents held back
                // while offline are republished, each as its own guarded task.
                if (RoomConnectionStatusPolicy.IsConnected(s))
                {
                    workspace.QueueGuardedTask(workspace.PublishIRacingCapabilityAsync, "iRacing-Bereitschaft synchronisieren");
                    workspace.QueueGuardedTask(workspace.PublishCameraCatalogAsync, "iRacing-Kameras synchronisieren");
                    workspace.QueueGuardedTask(workspace.FlushPendingDetectedIncidentsAsync, "Zwischengespeicherte Live-Vorfälle synchronisieren");
                }
                // Status is matched by German substrings. On an interrupted, lost or absent
                // connection, every pending remote command is completed as failed so its awaiting
                // caller does not wait forever. TrySetResult leaves commands that already finished
                // unchanged, and the values are copied first so the loop works on a fixed set.
                if (s.Contains("UNTERBROCHEN", StringComparison.OrdinalIgnoreCase) || s.Contains("VERLOREN", StringComparison.OrdinalIgnoreCase) || s.Contains("NICHT VERBUNDEN", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (TaskCompletionSource<(bool, string)> pendingCommand in workspace._pendingRemoteCommands.Values.ToArray())
                        _ = pendingCommand.TrySetResult((false, "Die Raumverbindung wurde während des Befehls unterbrochen."));

                }
            }));
        }

        internal void OnRoomCreated(RoomCreated room)
        {
            // Unlike the other callbacks this uses Invoke, so the caller waits until the room and
            // access codes are in the text boxes.
            workspace.Dispatcher.Invoke(new Action(() =>
            {
                workspace.RoomCodeBox.Text = room.RoomCode;
                workspace.AccessCodeBox.Text = room.AccessCode;
                workspace.AddActivity($"Internetraum {room.RoomCode} erstellt");
            }));
        }

        internal void OnRoomResumeInfo(RoomResumeInfo info)
        {
            // The resume info is saved to disk before the field is set. If Save throws, the
            // in-memory info stays unchanged and the failure goes only to the activity log.
            try
            {
                RoomResumeStore.Save(workspace._roomResumePath, info);
                workspace._roomResumeInfo = info;
                _ = workspace.Dispatcher.BeginInvoke(new Action(RefreshResumeState));
            }
            catch (Exception ex)
            {
                _ = workspace.Dispatcher.BeginInvoke(new Action(() => workspace.AddActivity($"RAUM-WIEDERAUFNAHME KONNTE NICHT GESICHERT WERDEN · {ex.Message}")));
            }
        }

        internal void RefreshResumeState()
        {
            workspace.UpdateResumeRoomButton();
            workspace.RefreshRoomPresentation();
        }

        internal void OnDriverSelectionChanged()
        {
            // Synchronizing the selection is queued as a guarded task, and the render is posted
            // separately to the UI thread.
            workspace.QueueGuardedTask(workspace.SynchronizeDriverSelectionAsync, "Fahrerauswahl synchronisieren");
            _ = workspace.Dispatcher.BeginInvoke(new Action(RenderAfterSelection));
        }

        internal void RenderAfterSelection()
        {
            // The live output is always re-rendered; the broadcast view is re-rendered and
            // re-hooked only while it is visible.
            workspace.RenderLiveOutput(null);
            if (workspace.BroadcastView.Visibility == Visibility.Visible)
                workspace.RenderAndHook();
        }

        internal void OnIRacingStatus(string status)
        {
            _ = workspace.Dispatcher.BeginInvoke(new Action(() =>
            {
                workspace.IRacingStatusText.Text = "IRACING · " + status.ToUpperInvariant();
                workspace.RecordIRacingStatus(status);
                // The returned task is discarded, so publish failures are not observed here.
                _ = workspace.PublishIRacingCapabilityAsync();
            }));
        }

        internal void OnRaceSnapshotTick(object a, EventArgs b)
        {
            // Exchange takes the pending snapshot and clears the field in one atomic step, so a
            // snapshot set by another thread is applied at most once. Ticks with no new snapshot
            // only refresh the freshness display.
            RaceControlSnapshot s = Interlocked.Exchange(ref workspace._pendingRaceSnapshot, null);
            if (s is not null)
                workspace.ApplyRaceSnapshot(s);
            else
                workspace.UpdateRemoteRaceSnapshotFreshness();
        }

        internal void OnBroadcastScreenTick(object a, EventArgs b)
        {
            workspace.RefreshBroadcastScreen();
        }

        internal void OnStewardDisconnectTick(object a, EventArgs b)
        {
            workspace.ProcessExpiredStewardDisconnects();
        }

        internal void OnAutosaveTick(object a, EventArgs b)
        {
            workspace.SaveWorkspace(true);
        }
    }
    private sealed class WorkspaceRestoreScope
    {
        public bool restoredWorkspaces;
        public BroadcastWorkspace.RoomServiceScope services;
        public WorkspaceRestoreScope()
        {
        }

        /// <summary>
        /// Loaded can fire more than once, so the flag restricts restoring the extra race
        /// workspaces to the first load, and only when services were started.
        /// </summary>
        internal void OnLoaded(object a, RoutedEventArgs b)
        {
            if (services.startServices && !restoredWorkspaces)
            {
                restoredWorkspaces = true;
                services.workspace.RestoreAdditionalRaceWorkspaces();
            }
        }
    }

    private sealed class CommandFailureScope
    {
        public BroadcastWorkspace workspace;
        public string requestId;
        public string command;
        public CommandFailureScope()
        {
        }

        /// <summary>
        /// Records the failure under "command-audit" and returns the same reason as a failed
        /// result, so a caller can return the awaited value directly.
        /// </summary>
        internal async Task<(bool, string)> FailAsync(string reason)
        {
            await workspace.RecordCommandFailureAsync(requestId, "command-audit", "IRACING-BEFEHL FEHLER", command, reason);
            return (false, reason);
        }
    }
    private sealed class ReplayFailureScope
    {
        public BroadcastWorkspace workspace;
        public string requestId;
        public string description;
        public ReplayFailureScope()
        {
        }

        /// <summary>
        /// Same pattern as CommandFailureScope, but recorded under "replay-audit" with the replay
        /// description.
        /// </summary>
        internal async Task<(bool, string)> FailAsync(string reason)
        {
            await workspace.RecordCommandFailureAsync(requestId, "replay-audit", "REPLAY FEHLER", description, reason);
            return (false, reason);
        }
    }
    private sealed class RemoteCommandResultScope
    {
        public BroadcastWorkspace workspace;
        public RoomMessage message;
        public RemoteCommandResultScope()
        {
        }

        internal async Task ReportAsync(bool success, string text)
        {
            // The outcome is always logged locally, but it is sent back only while the room is
            // connected. The reply echoes Command and RequestId so the sender can match it to its
            // request, and it names the trimmed operator name as sender.
            RaceAutomationService automation = workspace._automation;
            automation.AddActivity($"REMOTE · {message.Sender} · {(success ? "BESTÄTIGT" : "ABGELEHNT")} · {text}");
            if (workspace._room.IsConnected)
                await workspace._room.SendAsync(new RoomMessage{Type = "admin-command-result",Sender = workspace.OperatorNameBox.Text.Trim(),Command = message.Command,RequestId = message.RequestId,Success = success,Text = text});

        }
    }
    private sealed class StewardVoteFilter
    {
        public string steward;
        public StewardVoteFilter()
        {
        }

        internal bool Matches(StewardVote vote)
        {
            // Steward names are compared without regard to case.
            return vote.Steward.Equals(steward, StringComparison.OrdinalIgnoreCase);
        }
    }
    /// <summary>
    /// Maps normalized 0..1 track coordinates onto the canvas rectangle given by the origin and
    /// size fields.
    /// </summary>
    private sealed class TrackMapScope
    {
        public double originX;
        public double mapWidth;
        public double originY;
        public double mapHeight;
        public BroadcastWorkspace workspace;
        public TrackMapScope()
        {
        }

        internal double MapX(double x)
        {
            // For example, originX 20, mapWidth 400 and x 0.5 give 220.
            return this.originX + x * this.mapWidth;
        }

        internal double MapY(double y)
        {
            return this.originY + y * this.mapHeight;
        }

        internal Polyline CreatePolyline(System.Collections.Generic.IReadOnlyList<MapPoint> points, Brush stroke, double thickness, DoubleCollection dashes = null)
        {
            // Round joins and caps smooth the track outline; a null dash array draws a solid line.
            Polyline material = new(){Stroke = stroke,StrokeThickness = thickness,StrokeLineJoin = PenLineJoin.Round,StrokeStartLineCap = PenLineCap.Round,StrokeEndLineCap = PenLineCap.Round,StrokeDashArray = dashes};
            foreach (MapPoint point in points)
                material.Points.Add(new(this.MapX(point.X), this.MapY(point.Y)));

            return material;
        }
    }
    private sealed class TrackMapCarScope
    {
        public RaceCarItem car;
        public BroadcastWorkspace.TrackMapScope map;
        public TrackMapCarScope()
        {
        }

        internal void OnCarClicked(object a, MouseButtonEventArgs args)
        {
            // Selecting a car redraws the whole map so the new selection is shown.
            map.workspace._raceContext.SelectedCar = this.car;
            map.workspace.RenderLiveTrackMap();
            // Marking the event handled stops the click from bubbling on to the parent elements.
            args.Handled = true;
        }
    }
    #region Operations window
    private sealed partial class OperationsWindowScope
    {
        public System.Windows.Controls.ComboBox target;
        /// <summary>
        /// Set while the target list is filled from code, so OnTargetSelectionChanged ignores the
        /// SelectionChanged events this raises.
        /// </summary>
        public bool syncing;
        public BroadcastWorkspace workspace;
        public Calnevo.Localization.LocalComboBox sections;
        public System.Windows.Controls.DockPanel root;
        public Calnevo.Localization.LocalTextBlock status;
        /// <summary>
        /// Cache of built section views keyed by the sections index, filled by OnSectionChanged.
        /// </summary>
        public System.Collections.Generic.Dictionary<int, System.Windows.UIElement> views;
        public System.Windows.Controls.ContentControl content;
        public System.ComponentModel.CancelEventHandler closingHandler;
        public Func<RaceCarItem> selectedCarProvider;
        public System.Action saveWorkspaceAction;
        public OperationsWindowScope()
        {
        }

        internal void SyncTargetCars()
        {
            // The list is not replaced while the drop-down is open, so a pick in progress is not
            // disturbed. The next refresh or snapshot syncs it.
            if (target.IsDropDownOpen)

            {
                return;
            }

            syncing = true;
            target.ItemsSource = workspace.OperationsContext.Cars.ToArray();
            target.SelectedItem = workspace.OperationsContext.SelectedCar;
            syncing = false;
        }

        internal void OnTargetRefresh(object a, EventArgs b)
        {
            SyncTargetCars();
        }

        internal void OnTargetSelectionChanged(object a, SelectionChangedEventArgs b)
        {
            // Ignores changes made from code, and any selection that is not a car, including null.
            if (syncing || target.SelectedItem is not RaceCarItem car)
            {
                return;
            }

            // Outside the incident desk (section 0), picking a car clears the selected incident.
            // The grid selection is also cleared, except in the overview example.
            if (sections.SelectedIndex != 0)
            {
                workspace.OperationsContext.SelectedIncident = null;
                if (!workspace._overviewExample)

                {
                    workspace.IncidentGrid.SelectedItem = null;
                }
            }

            workspace.OperationsContext.SelectedCar = car;
            workspace.OperationsDriverSelected?.Invoke(car.CarIdx, car.Number);
        }

        internal void OnSnapshot(RaceControlSnapshot a)
        {
            // Snapshots only update the target list while the window content is visible.
            if (root.IsVisible)
            {
                SyncTargetCars();
            }
        }

        internal void SyncAndAnnounceSelection()
        {
            SyncTargetCars();
            RaceCarItem? car = workspace.OperationsContext.SelectedCar;
            if (car is not null)
            {
                workspace.OperationsDriverSelected?.Invoke(car.CarIdx, car.Number);
            }
        }

        internal void SyncUnlessOverview()
        {
            if (!workspace._overviewExample)

            {
                SyncAndAnnounceSelection();
            }
        }

        internal void SyncIfOverview()
        {
            if (workspace._overviewExample)

            {
                SyncAndAnnounceSelection();
            }
        }

        internal Button CreateActionButton(string caption, Func<Task> action)
        {
            var button = new LocalButton
            {
                Content = caption,
                Padding = new Thickness(9, 5, 9, 5),
                Margin = new Thickness(0, 2, 6, 2),
                MinHeight = 30
            };
            // Before the action runs, the workspace is saved and activated. The button stays
            // disabled until the action ends, which blocks double sends. Exceptions are logged and
            // shown in the status text, and the finally block always re-enables the button.
            button.Click += async (_, _) =>
            {
                workspace.SaveWorkspace(true);
                workspace.ActivateWorkspaceBeforeSend();
                button.IsEnabled = false;
                try
                {
                    await action();
                }
                catch (Exception ex)
                {
                    AppLog.Warn(ex);
                    status.Text = $"{caption.ToUpperInvariant()} FEHLER · {ex.Message}";
                }
                finally
                {
                    button.IsEnabled = true;
                }
            };
            return button;
        }

        internal Task ShowOperationsWindowAsync()
        {
            // The window and its operations view are built only once. Later calls just show and
            // activate the existing window.
            if (workspace._operationsWindow is null)

            {
                BroadcastWorkspace create = workspace;
                create._operationsWindow = new Window
                {
                    Title = "Rennleitung",
                    Width = 1050,
                    Height = 700,
                    MinWidth = 420,
                    MinHeight = 420,
                    Background = new SolidColorBrush(Color.FromRgb(28, 28, 28)),
                    Foreground = Brushes.White,
                    Content = workspace.BuildOperationsView(detached: true)
                };
                workspace._operationsWindow.Resources.MergedDictionaries.Add(BroadcastResources.Create());
                WindowTheme.UseDarkTitleBar(workspace._operationsWindow);
                // The handler delegate is kept in closingHandler, so the same instance is the one
                // attached.
                workspace._operationsWindow.Closing += closingHandler ?? (closingHandler = OnOperationsWindowClosing);
            }

            workspace._operationsWindow.Show();
            workspace._operationsWindow.Activate();
            // No asynchronous work is done; the Task return only fits callers that expect one.
            return Task.CompletedTask;
        }

        internal void OnOperationsWindowClosing(object? a, System.ComponentModel.CancelEventArgs e)
        {
            // Except during shutdown, closing is cancelled and the window hidden, so its views and
            // state survive until it is shown again.
            if (!workspace._shutdownInProgress)

            {
                e.Cancel = true;
                workspace._operationsWindow.Hide();
            }
        }

        internal void OnSectionChanged(object a, SelectionChangedEventArgs b)
        {
            var index = this.sections.SelectedIndex;
            // Each section view is built on first selection and then reused from the cache.
            // Indices 0 to 6 map to their own views; any other index, including -1 with nothing
            // selected, builds the session and reports view.
            if (!views.TryGetValue(index, out var view))

            {
                view = index switch
                {
                    0 => workspace.BuildIncidentDesk(status, CreateActionButton),
                    1 => CompactCommands(RaceCommandWidgets.CreateFlags(
                        workspace.SendRaceControlCommandAsync,
                        SharedLambdas.Instance.NoIncident,
                        selectedCarProvider ??= SelectedRaceCar)),
                    2 => CompactCommands(RaceCommandWidgets.CreateSafetyCar(workspace.SendRaceControlCommandAsync)),
                    3 => RaceAdvancedWidgets.CreateMessages(workspace._raceContext, workspace.SendRaceControlCommandAsync, workspace._automation),
                    4 => RaceAdvancedWidgets.CreateReplay(
                        workspace._raceContext,
                        workspace._iracing,
                        workspace.SendReplayAndTrackAsync,
                        workspace.SaveReplayEvidenceAsync,
                        workspace._state),
                    5 => RaceAdvancedWidgets.CreateDriverCenter(workspace._raceContext, workspace.SendReplayAndTrackAsync, workspace.SaveDriverNoteAsync),
                    6 => workspace.BuildAutomationDesk(CreateActionButton),
                    _ => RaceAdvancedWidgets.CreateSessionAndReports(
                        workspace._raceContext,
                        workspace._automation,
                        workspace._state,
                        workspace.CreateEffectiveIRacingDiagnosticSnapshot,
                        workspace.CreateRaceControlReadinessReport,
                        saveWorkspaceAction ??= SaveWorkspace,
                        workspace.CurrentOperatorName)
                };
                views[index] = view;
            }

            this.content.Content = view;
        }

        internal RaceCarItem SelectedRaceCar()
        {
            // Reads the selection at call time, so widgets built earlier still see the current
            // car.
            return workspace._raceContext.SelectedCar;
        }

        internal void SaveWorkspace()
        {
            workspace.SaveWorkspace(true);
        }
    }
    #endregion
}
