using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Calnevo.Localization;

namespace DalraTor;

/// <summary>
/// The workspace members its parts call and none of them holds: the operator, cleanup, the
/// investigation, assignment and decision panels, the race widgets, the widget editor and the
/// room resume, built from the scope classes where those hold the code.
/// </summary>
public partial class BroadcastWorkspace
{
    private sealed partial class IncidentReviewScope
    {
        public BroadcastWorkspace workspace = null!;
        public TextBox note = new();
        public TextBox reason = new();
        public IncidentItem? selected;
        public TextBlock feedback = new();
        public bool reviewDirty;
        public CollectionViewSource source = new();
    }

    /// <summary>The name typed for this operator; without one, the local steward option.</summary>
    private string CurrentOperatorName()
    {
        var name = OperatorNameBox.Text.Trim();
        return name.Length > 0 ? name : StewardOptions.FirstOrDefault()?.Name ?? "Ich (lokal)";
    }

    /// <summary>Votes of one steward are matched by name, ignoring case and outer spaces.</summary>
    private static string StewardId(string? steward) => (steward ?? "").Trim().ToUpperInvariant();

    /// <summary>Runs one shutdown step; a failing step is logged and the next still runs.</summary>
    private static void RunCleanupStep(Action step)
    {
        try { step(); }
        catch (Exception ex) { AppLog.Warn(ex); }
    }

    /// <summary>Hands the window capture back to the hub, which releases it.</summary>
    private void RestoreWindowCaptureSource()
    {
        var dispose = _disposeWindowCapture;
        _disposeWindowCapture = null;
        _windowCaptureInstalled = false;
        WindowCaptureHost.Content = null;
        dispose?.Invoke();
    }

    /// <summary>Before a command leaves, a reconnecting room refuses it rather than act only locally.</summary>
    private void ActivateWorkspaceBeforeSend() => EnsureCollaborativeConnection();

    private void SaveRoomResume(RoomCreated room) => new RoomServiceScope { workspace = this }.OnRoomCreated(room);
    private void SaveRoomResume(RoomResumeInfo info) => new RoomServiceScope { workspace = this }.OnRoomResumeInfo(info);

    /// <summary>Race UI tick: applies the newest race snapshot the telemetry or the room delivered.</summary>
    private void UpdateControlCenterStatus() => new RoomServiceScope { workspace = this }.OnRaceSnapshotTick(this, EventArgs.Empty);

    /// <summary>Shows which iRacing command the selected incident's decision would send.</summary>
    private void ReportPenaltyMacroStatus()
    {
        if (_raceContext.SelectedIncident is not { } incident || string.IsNullOrWhiteSpace(incident.Decision)) return;
        _decisionConsensusText.Text = IRacingPenaltyPolicy.TryCreate(incident.Decision, incident.CarNumber, out var instruction, out var reason)
            ? $"IRACING · {instruction}"
            : reason;
    }

    private void RefreshMonitoring(bool resetSecondary)
    {
        if (resetSecondary)
        {
            _raceContext.SelectedIncident = null;
            IncidentGrid.SelectedItem = null;
        }
        var car = _raceContext.SelectedCar;
        SelectedDriverText.Text = car is null ? "" : $"#{car.Number} · {car.Driver} · P{car.Position} · Runde {car.Lap}";
    }

    private Task ClaimIncidentAsync(IncidentItem item) =>
        AssignIncidentFromWorkspaceAsync(item, CurrentOperatorName(), IncidentStatus.InProgress);

    private Task ReleaseIncidentAsync(IncidentItem item) =>
        AssignIncidentFromWorkspaceAsync(item, "Freie Zuweisung", IncidentStatus.Open);

    private async Task<bool> AddInvestigationNoteAsync(IncidentItem item, string text)
    {
        EnsureCollaborativeConnection();
        text = LimitText(text, 4000).Trim();
        if (text.Length == 0 || !IncidentWorkflowPolicy.CanEditReview(item)) return false;
        var note = new InvestigationNote { Author = CurrentOperatorName(), Text = text };
        (item.InvestigationNotes ??= []).Add(note);
        AddAudit(item, note.Author, "UNTERSUCHUNGSNOTIZ", text);
        RefreshInvestigation(item);
        SaveWorkspace(true);
        if (_room.IsConnected)
            await _room.SendAsync(new RoomMessage { Type = "investigation-note", Sender = note.Author, Text = item.Id, Incident = item, InvestigationNote = note });
        return true;
    }

    private async Task AddSelectedParticipantAsync(IncidentItem item)
    {
        EnsureCollaborativeConnection();
        if (_raceContext.SelectedCar is not { } car || !IncidentWorkflowPolicy.CanEditReview(item)) return;
        item.Participants ??= [];
        if (item.Participants.Any(p => p.CarIdx == car.CarIdx || p.CarNumber == car.Number)) return;
        var participant = new IncidentParticipant { CarIdx = car.CarIdx, CarNumber = car.Number, DriverName = car.Driver };
        item.Participants.Add(participant);
        AddAudit(item, CurrentOperatorName(), "BETEILIGTEN HINZUGEFÜGT", participant.DisplayName);
        RefreshInvestigation(item);
        SaveWorkspace(true);
        if (_room.IsConnected)
            await _room.SendAsync(new RoomMessage { Type = "investigation-participant", Sender = CurrentOperatorName(), Text = item.Id, Incident = item, IncidentParticipant = participant });
    }

    private async Task<(bool Saved, string Message)> SaveReplayEvidenceAsync(IncidentItem item, RaceCarItem? car, CameraItem? camera, double preRollSeconds, string note)
    {
        EnsureCollaborativeConnection();
        if (!ReplayEvidencePolicy.TryCreate(item, _lastRaceSnapshot, car, camera, preRollSeconds, CurrentOperatorName(), note, out var bookmark, out var reason))
            return (false, reason);
        (item.ReplayEvidence ??= []).Add(bookmark);
        AddAudit(item, bookmark.Author, "REPLAY-PRÜFPUNKT", $"Replay {FormatClock(bookmark.RequestedReplayTimeSeconds)} · #{bookmark.CarNumber} · {bookmark.CameraName}");
        RefreshInvestigation(item);
        SaveWorkspace(true);
        if (_room.IsConnected)
            await _room.SendAsync(new RoomMessage { Type = "replay-evidence", Sender = bookmark.Author, Text = item.Id, Incident = item, ReplayEvidence = bookmark });
        return (true, "Replay-Prüfpunkt gespeichert.");
    }

    /// <summary>Filters the incident list by the categories of the race-control layout.</summary>
    private void LocateIncidentFilters()
    {
        var filters = _state.RaceControlLayout.IncidentFilters;
        var view = new CollectionViewSource { Source = _state.Incidents }.View;
        view.Filter = item => item is IncidentItem incident && filters.IsEnabled(IncidentClassifier.Classify(incident.Type));
        _incidentView = view;
        IncidentGrid.ItemsSource = view;
        if (IncidentGrid.Parent is not DockPanel messages) return;
        var row = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
        foreach (var category in Enum.GetValues<IncidentCategory>())
        {
            var box = new LocalCheckBox { Content = category.ToString(), IsChecked = filters.IsEnabled(category), Margin = new Thickness(0, 0, 8, 0) };
            box.Click += (_, _) =>
            {
                filters.SetEnabled(category, box.IsChecked == true);
                view.Refresh();
                SaveWorkspace(true);
            };
            row.Children.Add(box);
        }
        DockPanel.SetDock(row, Dock.Top);
        messages.Children.Insert(1, row);
    }

    private StackPanel ReviewPanel => (StackPanel)IncidentReviewWidget.Child;
    private StackPanel DecisionPanel => (StackPanel)DecisionWidget.Child;

    private Button ActionButton(string caption, Func<IncidentItem, Task> action)
    {
        var button = new LocalButton { Content = caption };
        button.Click += async (_, _) =>
        {
            if (IncidentGrid.SelectedItem is IncidentItem item)
                await ExecuteUiActionAsync(() => action(item), caption);
        };
        return button;
    }

    private void SetupInvestigationWorkflowUi()
    {
        var note = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 40, MaxLength = 4000 };
        ReviewPanel.Children.Add(new LocalTextBlock { Text = "BETEILIGTE", Style = (Style)FindResource("Label") });
        ReviewPanel.Children.Add(_investigationParticipantsText);
        ReviewPanel.Children.Add(ActionButton("AUSGEWÄHLTEN FAHRER HINZUFÜGEN", AddSelectedParticipantAsync));
        ReviewPanel.Children.Add(new LocalTextBlock { Text = "UNTERSUCHUNGSNOTIZEN", Style = (Style)FindResource("Label") });
        ReviewPanel.Children.Add(_investigationNotesList);
        ReviewPanel.Children.Add(note);
        ReviewPanel.Children.Add(ActionButton("NOTIZ HINZUFÜGEN", async item => { if (await AddInvestigationNoteAsync(item, note.Text)) note.Clear(); }));
        ReviewPanel.Children.Add(new LocalTextBlock { Text = "REPLAY-PRÜFPUNKTE", Style = (Style)FindResource("Label") });
        ReviewPanel.Children.Add(_replayEvidenceList);
    }

    private void SetupAssignmentWorkflowUi()
    {
        var row = new WrapPanel();
        row.Children.Add(ActionButton("ÜBERNEHMEN", ClaimIncidentAsync));
        row.Children.Add(ActionButton("FREIGEBEN", ReleaseIncidentAsync));
        ReviewPanel.Children.Add(row);
    }

    private void SetupDecisionWorkflowUi()
    {
        DecisionPanel.Children.Add(_decisionConsensusText);
        DecisionPanel.Children.Add(new LocalTextBlock { Text = "VERLAUF", Style = (Style)FindResource("Label") });
        DecisionPanel.Children.Add(_decisionHistoryList);
    }

    /// <summary>
    /// The advanced race widgets (driver centre, replay, messages, automation, session and
    /// reports) as movable panels of the race-control workspace, each with its toolbar toggle.
    /// </summary>
    private void SetupRaceOperationsWidgets()
    {
        var toolbar = (Panel)EditRaceLayoutToggle.Parent;
        void Add(string key, string label, double x, double y, double width, double height, Func<UIElement> create)
        {
            EnsureAdvancedLayout(key, x, y, width, height);
            var widget = new Border { Background = (System.Windows.Media.Brush)FindResource("Panel"), Padding = new Thickness(8), Child = create() };
            RaceWidgetGrid.Children.Add(widget);
            _advancedWidgets[key] = widget;
            AddAdvancedToggle(toolbar, key, label);
        }
        Add("Driver", "FAHRER", 20, 20, 420, 420, () => RaceAdvancedWidgets.CreateDriverCenter(_raceContext, SendReplayAndTrackAsync, SaveDriverNoteAsync));
        Add("Replay", "REPLAY", 460, 20, 420, 420, () => RaceAdvancedWidgets.CreateReplay(_raceContext, _iracing, SendReplayAndTrackAsync, SaveReplayEvidenceAsync, _state));
        Add("Messages", "NACHRICHTEN", 900, 20, 400, 420, () => RaceAdvancedWidgets.CreateMessages(_raceContext, SendRaceControlCommandAsync, _automation));
        Add("Automation", "AUTOMATIK", 20, 460, 520, 420, () => BuildAutomationDesk((caption, action) =>
        {
            var button = new LocalButton { Content = caption };
            button.Click += async (_, _) => await ExecuteUiActionAsync(action, caption);
            return button;
        }));
        Add("Reports", "BERICHTE", 560, 460, 520, 420, () => RaceAdvancedWidgets.CreateSessionAndReports(_raceContext, _automation, _state,
            CreateEffectiveIRacingDiagnosticSnapshot, CreateRaceControlReadinessReport, () => SaveWorkspace(true), CurrentOperatorName));
    }

    /// <summary>Rebuilds the detail editor of the selected widget through the widget editor scope.</summary>
    private void RefreshTowerEditor()
    {
        _towerEditorBody.Children.Clear();
        _towerEditor.Visibility = _selectedElement is null ? Visibility.Collapsed : Visibility.Visible;
        if (_selectedElement is not { } element) return;
        var editor = new WidgetEditorScope
        {
            owner = this,
            element = element,
            appearance = element.Appearance ??= new(),
            tower = element.Tower ??= new()
        };
        editor.AddSection("POSITION UND GRÖSSE");
        editor.AddNumber("X", element.X, 0, 960, editor.SetX);
        editor.AddNumber("Y", element.Y, 0, 540, editor.SetY);
        editor.AddNumber("BREITE", element.Width, 20, 960, editor.SetWidth);
        editor.AddNumber("HÖHE", element.Height, 20, 540, editor.SetHeight);
        editor.AddSection("AUSSEHEN");
        editor.AddPercentSlider("TRANSPARENZ", (1 - editor.appearance.Opacity) * 100, 0, 100, editor.SetOpacityPercent);
        editor.AddPercentSlider("HINTERGRUND-TRANSPARENZ", (1 - editor.appearance.BackgroundOpacity) * 100, 0, 100, editor.SetBackgroundOpacityPercent);
        editor.AddNumber("SCHRIFTGRÖSSE %", editor.appearance.FontScale * 100, 50, 300, editor.SetFontScalePercent);
        editor.AddColor("HINTERGRUND", editor.appearance.Background, editor.SetBackground);
        editor.AddColor("TEXTFARBE", editor.appearance.TextColor, editor.SetTextColor);
        editor.AddColor("RAHMEN", editor.appearance.BorderColor, editor.SetBorderColor);
        editor.AddCheck("KOPFZEILE", editor.appearance.ShowHeader, editor.SetShowHeader);
        var reset = new LocalButton { Content = "AUSSEHEN ZURÜCKSETZEN" };
        reset.Click += editor.ResetAppearance_Click;
        editor.section.Children.Add(reset);
        if (element.Kind is not ("Timing Tower" or "Starting Grid" or "Results")) return;
        editor.AddSection("LISTE");
        editor.AddNumber("ZEILEN", editor.tower.MaxRows, 1, 64, editor.SetTowerMaxRows);
        editor.AddNumber("ZEILENHÖHE", editor.tower.RowHeight, 10, 60, editor.SetTowerRowHeight);
        editor.AddNumber("SCHRIFTGRÖSSE", editor.tower.FontSize, 8, 40, editor.SetTowerFontSize);
        editor.AddColor("AKZENT", editor.tower.Accent, editor.SetTowerAccent);
        editor.AddColor("HINTERGRUND", editor.tower.Background, editor.SetTowerBackground);
        editor.AddCheck("ABSTAND", editor.tower.ShowGap ?? true, editor.SetTowerShowGap);
        var logo = new LocalButton { Content = "LOGO WÄHLEN" };
        logo.Click += editor.SelectTowerLogo_Click;
        var resetTower = new LocalButton { Content = "LISTE ZURÜCKSETZEN" };
        resetTower.Click += editor.ResetTower_Click;
        editor.section.Children.Add(logo);
        editor.section.Children.Add(resetTower);
    }
}
