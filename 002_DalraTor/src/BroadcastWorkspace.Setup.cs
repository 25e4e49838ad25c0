/*
 * Creates manual incidents, builds the automation desk, edits tower logos and runs the
 * program-output pipeline for the broadcast workspace. Frames from an installed window capture
 * arrive through ReceiveWindowCaptureFrame. A rendering hook, throttled to about 60 passes per
 * second, draws the live scene over the latest frame into a 960x540 bitmap, and a thread-pool task
 * PNG-encodes it for the browser-source server. The flags _broadcastOutputDirty and
 * _broadcastEncoding skip renders when nothing changed and keep one encode in flight. The
 * constructor loads or creates workspace state, wires room, iRacing, selection and timer events,
 * and starts the iRacing service and its timers only when startServices is true.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Calnevo.Localization;
using Media = System.Windows.Media;
using WinApp = System.Windows.Application;

namespace DalraTor;

public partial class BroadcastWorkspace
{
    private async Task CreateOperationsIncidentAsync()
    {
        // In overview example mode the incident goes only into the demo operations model, and
        // nothing is saved or sent.
        if (_overviewExample)
        {
            _operationsDemo.Context.SelectedIncident = _operationsDemo.Add(null, "Manuelle Prüfung", 7200);
            return;
        }
        // A demo room refuses real incidents, and the exception message reaches the caller before
        // any state changes.
        if (_demoRoomActive)
            throw new InvalidOperationException("Beispieldaten: keine Vorgänge in der echten Session.");
        EnsureCollaborativeConnection();
        // A selected car and a connected snapshot are preconditions, and both are checked before
        // the incident is built.
        var car = _raceContext.SelectedCar ?? throw new InvalidOperationException("Zielfahrzeug auswählen");
        var snapshot = _raceContext.Snapshot;
        if (snapshot?.IsConnected != true)
            throw new InvalidOperationException("Keine Live-Verbindung");

        // ReplayTimeSeconds is clamped at zero: session time 12 with a pre-roll of 20 gives 0
        // rather than -8, while session time 100 gives 80.
        var item = new IncidentItem
        {
            Lap = car.Lap.ToString(), Cars = car.Number, CarNumber = car.Number, CarIdx = car.CarIdx,
            DriverName = car.Driver, Type = "Manuelle Prüfung", Status = "NEU", AssignedTo = "Nicht zugewiesen",
            SessionKey = snapshot.SessionKey, SessionNumber = snapshot.SessionNumber, SessionTimeSeconds = snapshot.SessionTime,
            ReplayTimeSeconds = Math.Max(0, snapshot.SessionTime - _state.ReplayPreRollSeconds), LapDistance = car.LapDistance,
            Participants = [new IncidentParticipant { CarIdx = car.CarIdx, CarNumber = car.Number, DriverName = car.Driver }],
            AuditTrail = [new IncidentAuditEntry { Actor = CurrentOperatorName(), Action = "ERSTELLT", Details = "Manueller Vorfall" }]
        };
        // Inserting at index 0 keeps the newest incident first. Saving happens before the network
        // send, so the incident persists locally even if SendAsync fails.
        _state.Incidents.Insert(0, item);
        IncidentGrid.SelectedItem = item;
        UpdateIncidentCount();
        SaveWorkspace(true);
        // Without a connected room the incident stays local only.
        if (_room.IsConnected)
            await _room.SendAsync(new RoomMessage
            {
                Type = "incident", Sender = CurrentOperatorName(), Incident = item,
                Text = "hat " + item.Id + " erstellt"
            });
    }

    /// <summary>
    /// The caller's factory turns a label and an async action into each button. The rules widget
    /// fills the space below the toolbar.
    /// </summary>
    private FrameworkElement BuildAutomationDesk(Func<string, Func<Task>, Button> button)
    {
        var panel = new DockPanel();
        var controls = new WrapPanel();
        var status = new TextBlock { Text = "Automatik aus", VerticalAlignment = VerticalAlignment.Center };
        controls.Children.Add(button("Aktivieren", () =>
        {
            // Only a Yes answer arms automation, and closing the dialog leaves it disarmed.
            if (MessageBox.Show("Aktivierte Regeln dürfen echte Rennbefehle auslösen. Für diese Session aktivieren?", "Automatik", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                _automation.Arm();
            return Task.CompletedTask;
        }));
        controls.Children.Add(button("Stoppen", () => { _automation.Disarm(); return Task.CompletedTask; }));
        controls.Children.Add(status);
        // The label follows IsArmed through StateChanged, so arming or disarming from anywhere
        // else also updates it.
        _automation.StateChanged += () => status.Text = _automation.IsArmed ? "Automatik aktiv" : "Automatik aus";
        DockPanel.SetDock(controls, Dock.Top);
        panel.Children.Add(controls);
        panel.Children.Add(RaceAdvancedWidgets.CreateAutomation(_state, _automation));
        return panel;
    }

    private void SetupTowerEditor()
    {
        _towerEditor.Content = _towerEditorBody;
        // Index 3 requires the panel to already hold at least three children, or Insert throws.
        ElementSettingsPanel.Children.Insert(3, _towerEditor);
    }

    /// <summary>
    /// Debounces saves: the timer is created once, and every call restarts its 300 ms interval, so
    /// a burst of edits ends in one save 300 ms after the last call.
    /// </summary>
    private void QueueWidgetSave()
    {
        if (_widgetSaveTimer is null)
        {
            _widgetSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            _widgetSaveTimer.Tick += (_, _) =>
            {
                // Stopping in Tick makes each restart fire only once.
                _widgetSaveTimer.Stop();
                SaveWorkspace(true);
            };
        }
        _widgetSaveTimer.Stop();
        _widgetSaveTimer.Start();
    }

    private void SelectTowerLogo()
    {
        // Without a selected element the dialog never opens, and a cancelled dialog changes
        // nothing.
        if (_selectedElement is null)
            return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = ModuleLanguage.Text("Logo auswählen"),
            Filter = "Bilder|*.png;*.jpg;*.jpeg;*.bmp",
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            return;
        // The tower settings are created on demand, then the designer, the live output and the
        // editor are refreshed around the save.
        _selectedElement.Tower ??= new();
        _selectedElement.Tower.LogoPath = dialog.FileName;
        RenderAndHook();
        RenderLiveOutput(_state.ActiveScene);
        SaveWorkspace(true);
        RefreshTowerEditor();
    }

    /// <summary>Exposes the program image for provider-backed broadcast output capture.</summary>
    public Image BroadcastPreviewImage => ProgramBackgroundImage;

    /// <summary>Uses the explicit Programmausgabe window instead of the workbench.</summary>
    public void UseWindowCapture(FrameworkElement controls, Action dispose)
    {
        // Window capture can be installed once per workspace, and a second call throws.
        if (_windowCaptureInstalled)
            throw new InvalidOperationException("Window capture already configured.");
        _windowCaptureInstalled = true;
        _broadcastScreenTimer.Start();
        // Rendering fires on every WPF frame, and RenderWindowCaptureOutput throttles it to the
        // output rate.
        Media.CompositionTarget.Rendering += RenderWindowCaptureOutput;
        _disposeWindowCapture = dispose;
        // The built-in screen capture is disposed and its frame cleared, because frames now come
        // only through ReceiveWindowCaptureFrame.
        _broadcastScreenCapture.Dispose();
        _latestBroadcastScreen = null;
        ProgramBackgroundImage.Source = null;
        ProgramScreenBox.Visibility = Visibility.Collapsed;
        WindowCaptureHost.Content = controls;
        WindowCaptureHost.Visibility = Visibility.Visible;
        ScreenPreviewStatusText.Text = "";
        ProgramBackgroundImage.Stretch = Media.Stretch.Uniform;
    }

    public void SetBroadcastCropEditing(bool editing)
    {
        // While the crop is being edited, the designer canvas stops taking mouse input.
        DesignerCanvas.IsHitTestVisible = !editing;
    }

    private void RenderWindowCaptureOutput(object? sender, EventArgs args)
    {
        var now = _outputClock.Elapsed.TotalMilliseconds;
        if (now < _nextOutputMilliseconds)
            return;
        // The deadline advances by 1000/60 ≈ 16.67 ms, or jumps to now when late, so a stall
        // causes no catch-up burst. For example, deadline 100 and now 105 give 116.67, and
        // deadline 100 and now 150 give 150.
        _nextOutputMilliseconds = Math.Max(_nextOutputMilliseconds + 1000d / 60d, now);
        RefreshWindowCaptureOutput();
    }

    public void ReceiveWindowCaptureFrame(Media.Imaging.BitmapSource? frame)
    {
        // Frames are ignored after shutdown starts or before window capture is installed.
        if (_shutdownInProgress || !_windowCaptureInstalled)
            return;
        _latestBroadcastScreen = frame;
        ProgramBackgroundImage.Source = frame;
        _broadcastOutputDirty = true;
        // A null frame clears the preview and resets the frame-rate counters.
        if (frame is null)
        {
            _captureRateClock.Reset();
            _captureRateFrames = 0;
            ScreenPreviewStatusText.Text = "";
            return;
        }
        if (!_captureRateClock.IsRunning)
            _captureRateClock.Start();
        _captureRateFrames++;
        // The rate is reported once at least a second has passed: 62 frames over 1.03 s shows "60
        // FPS", and then counting restarts.
        if (_captureRateClock.Elapsed.TotalSeconds >= 1)
        {
            ScreenPreviewStatusText.Text = $"LIVE · {_captureRateFrames / _captureRateClock.Elapsed.TotalSeconds:0} FPS";
            _captureRateFrames = 0;
            _captureRateClock.Restart();
        }
    }

    private void RefreshWindowCaptureOutput()
    {
        // Rendering is skipped without a server or live scene, when nothing changed, or while an
        // encode is still running.
        if (_shutdownInProgress || _browserSourceServer is null || _liveBroadcastScene is null || !_broadcastOutputDirty || _broadcastEncoding)
            return;
        // The server is captured so the encode can later check it is still the current one.
        var server = _browserSourceServer;
        _broadcastOutputDirty = false;
        _broadcastEncoding = true;
        try
        {
            // The overlay visual is built only while _broadcastOutputVisual is null, and later
            // passes reuse it.
            if (_broadcastOutputVisual is null)
            {
                var scene = _liveBroadcastScene;
                var visual = new Grid { Width = 960, Height = 540, Background = Media.Brushes.Transparent };
                _broadcastOutputImage = new() { Width = 960, Height = 540, Stretch = Media.Stretch.Uniform };
                visual.Children.Add(_broadcastOutputImage);
                var canvas = new Canvas { Width = 960, Height = 540, Background = Media.Brushes.Transparent };
                var theme = BroadcastThemeCatalog.Get(scene.ThemeId);
                // Only visible elements are drawn, using the latest snapshot, track map and
                // selected car at build time.
                foreach (var element in scene.Elements.Where(e => e.Visible))
                    canvas.Children.Add(CreateElementVisual(
                        element,
                        false,
                        theme,
                        _lastRaceSnapshot,
                        _activeTrackMap,
                        _raceContext.SelectedCar));
                visual.Children.Add(canvas);
                _broadcastOutputVisual = visual;
            }
            // With BroadcastOutputIncludesScreen off, the output carries only the overlay on a
            // transparent background.
            _broadcastOutputImage!.Source = _state.BroadcastOutputIncludesScreen ? _latestBroadcastScreen : null;
            // The visual sits outside any visual tree, so it needs an explicit measure and arrange
            // at 960x540 before RenderTargetBitmap can draw it. At 96 DPI that size equals its
            // pixel size.
            _broadcastOutputVisual.Measure(new Size(960, 540));
            _broadcastOutputVisual.Arrange(new Rect(0, 0, 960, 540));
            var bitmap = new Media.Imaging.RenderTargetBitmap(
                960, 540, 96, 96, Media.PixelFormats.Pbgra32);
            bitmap.Render(_broadcastOutputVisual);
            // Freezing lets the bitmap be read on the thread-pool thread during encoding.
            bitmap.Freeze();
            // This runs fire-and-forget, so _broadcastEncoding stays true until the encode's
            // finally block clears it.
            _ = EncodeBroadcastFrameAsync(bitmap, server);
        }
        catch (Exception ex)
        {
            // The encode never started here, so the flag must be cleared here or rendering would
            // stop.
            _broadcastEncoding = false;
            ScreenPreviewStatusText.Text = ex.Message;
        }
    }

    /// <summary>Encodes completed frames away from the render pass.</summary>
    private async Task EncodeBroadcastFrameAsync(Media.Imaging.BitmapSource bitmap, BroadcastBrowserSourceServer server)
    {
        try
        {
            // PNG encoding runs on the thread pool to keep it off the render pass.
            var frame = await Task.Run(() =>
            {
                var encoder = new Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(Media.Imaging.BitmapFrame.Create(bitmap));
                using var memory = new MemoryStream();
                encoder.Save(memory);
                return memory.ToArray();
            });
            // The frame is dropped if shutdown began or the server was replaced while encoding.
            if (!_shutdownInProgress && ReferenceEquals(server, _browserSourceServer))
                _latestBroadcastFrame = frame;
        }
        catch (Exception ex)
        {
            if (!_shutdownInProgress)
                ScreenPreviewStatusText.Text = ex.Message;
        }
        finally
        {
            // Clearing the flag lets the next dirty render pass start a new encode.
            _broadcastEncoding = false;
        }
    }

    /// <summary>
    /// Exposes the state's own collection for binding through DataContext.
    /// </summary>
    public ObservableCollection<IncidentItem> Incidents => _state.Incidents;
    public ObservableCollection<StewardOption> StewardOptions { get; } = [];

    /// <summary>Initializes the workbench.</summary>
    public BroadcastWorkspace()
        : this(null, true)
    {
    }
    /// <summary>Initializes a named workspace for isolated verification or alternate tools.</summary>
    public BroadcastWorkspace(string? workspaceDirectory, bool startServices = true)
    {
        // InitializeComponent runs first, because the following lines set named controls.
        InitializeComponent();
        ModuleLanguage.RegisterScope(this);
        SafetyCarWidgetToggle.Content = "SESSION / SAFETY CAR";
        FlagsWidgetToggle.Content = "FAHRERBEFEHLE";

        // The default location is LocalApplicationData\Calnevo\BroadcastStudio, and
        // CreateDirectory does nothing if it already exists.
        var dir = workspaceDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calnevo", "BroadcastStudio");
        Directory.CreateDirectory(dir);
        _savePath = Path.Combine(dir, "workspace.json");
        _roomResumePath = Path.Combine(dir, "room-resume.dat");
        // The loaded resume info is used later by the Loaded handler, which resumes the last room.
        RoomResumeStore.TryLoad(_roomResumePath, out _roomResumeInfo);
        _state = LoadOrCreateWorkspace();
        TranslateExistingWorkspace();
        EnsureBroadcastWorkspace();
        // The race context and automation are built after the state loads, because they take its
        // collections.
        _raceContext = new(_state.Incidents, _state.DriverNotes);
        _automation = new(_raceContext, _state.SequencerActions, _state.AutoStewardRules, SendRaceControlCommandAsync);
        SetupRaceOperationsWidgets(); SetupTowerEditor(); LocateIncidentFilters(); SetupInvestigationWorkflowUi();
        SetupAssignmentWorkflowUi(); SetupDecisionWorkflowUi(); SetupRemoteSafetyUi(); InstallRaceResizeHandles();
        InstallRaceMoveBehavior();
        DataContext = this;

        StewardOptions.Add(new StewardOption { Name = "Ich (lokal)", Role = "Alleinige Rennkommission" });
        ProjectNameBox.Text = _state.ProjectName;
        BroadcastThemeBox.ItemsSource = BroadcastThemeCatalog.All;
        SceneTabs.ItemsSource = _state.Scenes;
        SceneTabs.SelectedIndex = 2;
        // Every scene is reset to not live, then only the scene named RaceControlTexts.SceneRace
        // goes live. If there is none, window-capture output never renders.
        foreach (var scene in _state.Scenes)
            scene.IsLive = false;
        _liveBroadcastScene = _state.Scenes.FirstOrDefault(item => item.Name == RaceControlTexts.SceneRace);
        if (_liveBroadcastScene is not null)
            _liveBroadcastScene.IsLive = true;
        _broadcastScreenSources = BroadcastScreenCapture.GetSources();
        ProgramScreenBox.ItemsSource = _broadcastScreenSources;
        // The saved device name picks the screen, falling back to the first source.
        _selectedBroadcastScreen = _broadcastScreenSources.FirstOrDefault(
                item => item.DeviceName == _state.BroadcastScreenDeviceName)
            ?? _broadcastScreenSources[0];
        ProgramScreenBox.SelectedItem = _selectedBroadcastScreen;
        CompleteOutputToggle.IsChecked = _state.BroadcastOutputIncludesScreen;
        OverlayOnlyOutputToggle.IsChecked = !_state.BroadcastOutputIncludesScreen;
        // Rundown entries are numbered with two digits from 01.
        RundownList.ItemsSource = _state.Scenes.Select((s, i) => new { Nr = (i + 1).ToString("00"), s.Name });
        SeedTiming();
        ShowRaceControlDemo();
        ApplyRaceControlLayout(false);
        ActivityList.Items.Add($"{DateTime.Now:HH:mm}  Arbeitsbereich geöffnet");
        ChatList.Items.Add(ModuleLanguage.Text("SYSTEM  Der Teamchat ist bereit."));

        _room.StatusChanged += status => ChatList.Items.Add($"{DateTime.Now:HH:mm}  {ModuleLanguage.Text(status)}");
        // Dispatcher.Invoke runs saving and list updates on the UI thread.
        _room.RoomCreated += info => Dispatcher.Invoke(() =>
        {
            SaveRoomResume(info);
            ChatList.Items.Add($"{DateTime.Now:HH:mm}  {RaceControlTexts.RoomPrefix}: {info.RoomCode} / {info.AccessCode}");
        });
        _room.ResumeInfoChanged += info => Dispatcher.Invoke(() => SaveRoomResume(info));
        _room.MessageReceived += OnRoomMessage;
        _raceContext.SelectionChanged += () => { ReportPenaltyMacroStatus(); _operationsDemo.ChangeSelectedDriver(_raceContext.SelectedCar?.Driver); };
        _iracing.SnapshotUpdated += OnRaceSnapshot;
        _iracing.IncidentDetected += OnIncidentDetected;
        _iracing.StatusChanged += status =>
        {
            // The log policy decides per status and time whether a line is written, which keeps
            // repeated statuses from flooding the chat.
            if (_iracingStatusLogPolicy.ShouldLog(status, DateTimeOffset.UtcNow))
                Dispatcher.Invoke(() => ChatList.Items.Add($"{DateTime.Now:HH:mm}  iRacing: {RaceControlTexts.Translate(status)}"));
        };
        // The room and iRacing status, the driver selection and the restore of the additional
        // work surfaces run through the services scope.
        var services = new RoomServiceScope { workspace = this, startServices = startServices };
        // These handlers are added after the direct ones, so they run after them for each event.
        _room.StatusChanged += services.OnRoomStatusChanged;
        _iracing.StatusChanged += services.OnIRacingStatus;
        _raceContext.SelectionChanged += services.OnDriverSelectionChanged;
        Loaded += new WorkspaceRestoreScope { services = services }.OnLoaded;
        _raceUiTimer.Tick += (_, _) => { _automation.Tick(); UpdateControlCenterStatus(); };
        _broadcastScreenTimer.Tick += (_, _) => RefreshBroadcastScreen();
        _stewardAvailabilityTimer.Tick += (_, _) => ProcessExpiredStewardDisconnects();
        // Each autosave tick first sends a room snapshot when connected, then runs the services
        // handler.
        _autosaveTimer.Tick += (_, _) =>
        {
            if (_room.IsConnected)
                _ = SendRoomStateSnapshotAsync();
        };
        _autosaveTimer.Tick += services.OnAutosaveTick;
        {
            // This local flag, captured by the handler, makes the resume run once even if Loaded
            // fires again.
            var restoredWorkspaces = false;

        Loaded += (_, _) =>
        {
            try
            {
                if (!restoredWorkspaces && _roomResumeInfo is not null)
                {
                    restoredWorkspaces = true;
                    // The catch sees only exceptions thrown before ResumeLastRoomAsync first
                    // awaits, and later failures do not reach it.
                    try { _ = ResumeLastRoomAsync(); }
                    catch (Exception ex) { ChatList.Items.Add($"{DateTime.Now:HH:mm}  {RaceControlTexts.RoomResumeUnavailable}: {ex.Message}"); }
                }
            }
            catch (Exception ex)
            {
                ChatList.Items.Add($"{DateTime.Now:HH:mm}  <{ex.GetType().Name}> {RaceControlTexts.WorkspaceOpenError} {RaceControlTexts.Translate(ex.Message)}");
            }
        };
        }
        // With startServices false, nothing polls iRacing, refreshes the screen or autosaves.
        if (startServices)
        {
            _iracing.Start();
            _raceUiTimer.Start();
            _broadcastScreenTimer.Start();
            _stewardAvailabilityTimer.Start();
            _autosaveTimer.Start();
        }
    }
}
