/*
 * Builds the workspace members that its other parts call: the operator name, shutdown steps, the
 * investigation, assignment and decision panels, the race widgets and the widget detail editor.
 * Room and race updates are handed to a fresh RoomServiceScope on each call, and the editor's
 * setters to a WidgetEditorScope built each time the editor is rebuilt. Incident actions share one
 * order: gate on the review policy, change the item, write an audit entry, refresh the panels,
 * save the workspace, and only then send to the room if it is connected. Buttons never hold an
 * incident; they read the grid's selection when clicked.
 */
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
        /// <summary>
        /// Declared null! so it must be assigned when the scope is created, before any member uses
        /// it; the other fields start as fresh controls, nothing selected and not dirty.
        /// </summary>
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
        // Trimming makes a name of only spaces count as empty, so it falls back like a blank box.
        var name = OperatorNameBox.Text.Trim();
        // Falls back in two steps: the first steward option's Name, or the fixed literal when
        // there are no options or that Name is null.
        return name.Length > 0 ? name : StewardOptions.FirstOrDefault()?.Name ?? "Ich (lokal)";
    }

    /// <summary>Votes of one steward are matched by name, ignoring case and outer spaces.</summary>
    private static string StewardId(string? steward) => (steward ?? "").Trim().ToUpperInvariant();

    /// <summary>Runs one shutdown step; a failing step is logged and the next still runs.</summary>
    private static void RunCleanupStep(Action step)
    {
        // Catches every exception type, so one failing step cannot stop the steps after it.
        try { step(); }
        catch (Exception ex) { AppLog.Warn(ex); }
    }

    /// <summary>Hands the window capture back to the hub, which releases it.</summary>
    private void RestoreWindowCaptureSource()
    {
        // The delegate is taken and the field cleared before invoking, so a second call finds null
        // and releases nothing twice.
        var dispose = _disposeWindowCapture;
        _disposeWindowCapture = null;
        _windowCaptureInstalled = false;
        // The host drops the capture element before it is released.
        WindowCaptureHost.Content = null;
        dispose?.Invoke();
    }

    /// <summary>
    /// Runs before every action button of the operations view, outside its try, so it does not
    /// throw: opening a window is no room action, and the room actions check the connection themselves.
    /// </summary>
    private void ActivateWorkspaceBeforeSend() { }

    /// <summary>
    /// Each call builds a new scope holding only the workspace, so nothing persists in the scope
    /// between calls; any lasting state must live on the workspace.
    /// </summary>
    private void SaveRoomResume(RoomCreated room) => new RoomServiceScope { workspace = this }.OnRoomCreated(room);
    private void SaveRoomResume(RoomResumeInfo info) => new RoomServiceScope { workspace = this }.OnRoomResumeInfo(info);

    /// <summary>Race UI tick: applies the newest race snapshot the telemetry or the room delivered.</summary>
    private void UpdateControlCenterStatus() => new RoomServiceScope { workspace = this }.OnRaceSnapshotTick(this, EventArgs.Empty);

    /// <summary>Shows which iRacing command the selected incident's decision would send.</summary>
    private void ReportPenaltyMacroStatus()
    {
        // With no selected incident or a blank decision the text is left unchanged, so an earlier
        // result stays visible.
        if (_raceContext.SelectedIncident is not { } incident || string.IsNullOrWhiteSpace(incident.Decision)) return;
        // On success the policy's instruction is shown with an IRACING prefix; otherwise the
        // policy's reason replaces the text.
        _decisionConsensusText.Text = IRacingPenaltyPolicy.TryCreate(incident.Decision, incident.CarNumber, out var instruction, out var reason)
            ? $"IRACING · {instruction}"
            : reason;
    }

    private void RefreshMonitoring(bool resetSecondary)
    {
        // Clears both the race context's incident and the grid selection together, so the two
        // never disagree.
        if (resetSecondary)
        {
            _raceContext.SelectedIncident = null;
            IncidentGrid.SelectedItem = null;
        }
        var car = _raceContext.SelectedCar;
        // Example: car 7 in position 3 on lap 12 gives "#7 · driver · P3 · Runde 12"; no selected
        // car gives an empty text.
        SelectedDriverText.Text = car is null ? "" : $"#{car.Number} · {car.Driver} · P{car.Position} · Runde {car.Lap}";
    }

    /// <summary>
    /// Claiming assigns the current operator and moves the incident to InProgress.
    /// </summary>
    private Task ClaimIncidentAsync(IncidentItem item) =>
        AssignIncidentFromWorkspaceAsync(item, CurrentOperatorName(), IncidentStatus.InProgress);

    /// <summary>
    /// Releasing assigns a fixed label instead of a person and sets the incident back to Open.
    /// </summary>
    private Task ReleaseIncidentAsync(IncidentItem item) =>
        AssignIncidentFromWorkspaceAsync(item, "Freie Zuweisung", IncidentStatus.Open);

    private async Task<bool> AddInvestigationNoteAsync(IncidentItem item, string text)
    {
        EnsureCollaborativeConnection();
        // The text is limited to 4000 characters before trimming, which matches the note box's
        // MaxLength; whitespace only ends as empty and is rejected.
        text = LimitText(text, 4000).Trim();
        // Returning false keeps the typed note, since the caller clears its box only on true.
        if (text.Length == 0 || !IncidentWorkflowPolicy.CanEditReview(item)) return false;
        var note = new InvestigationNote { Author = CurrentOperatorName(), Text = text };
        (item.InvestigationNotes ??= []).Add(note);
        AddAudit(item, note.Author, "UNTERSUCHUNGSNOTIZ", text);
        RefreshInvestigation(item);
        // Saved locally before any send, so the note is kept when the room is offline; the method
        // still returns true then.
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
        // A car already listed by index or by number is skipped silently, with no audit, save or
        // send.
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
        // The policy decides whether a bookmark can be made from the last race snapshot; on
        // failure its reason is returned and the item is left unchanged.
        if (!ReplayEvidencePolicy.TryCreate(item, _lastRaceSnapshot, car, camera, preRollSeconds, CurrentOperatorName(), note, out var bookmark, out var reason))
            return (false, reason);
        (item.ReplayEvidence ??= []).Add(bookmark);
        // The audit line shows the requested replay time through FormatClock, the car number and
        // the camera name.
        AddAudit(item, bookmark.Author, "REPLAY-PRÜFPUNKT", $"Replay {FormatClock(bookmark.RequestedReplayTimeSeconds)} · #{bookmark.CarNumber} · {bookmark.CameraName}");
        RefreshInvestigation(item);
        SaveWorkspace(true);
        if (_room.IsConnected)
            await _room.SendAsync(new RoomMessage { Type = "replay-evidence", Sender = bookmark.Author, Text = item.Id, Incident = item, ReplayEvidence = bookmark });
        // The message is for the caller to show; the tuple's first value tells whether anything
        // was stored.
        return (true, "Replay-Prüfpunkt gespeichert.");
    }

    /// <summary>Filters the incident list by the categories of the race-control layout.</summary>
    private void LocateIncidentFilters()
    {
        var filters = _state.RaceControlLayout.IncidentFilters;
        // A new view over the incident list; the filter reads the layout's filter object on each
        // refresh, so changing it needs only view.Refresh.
        var view = new CollectionViewSource { Source = _state.Incidents }.View;
        view.Filter = item => item is IncidentItem incident && filters.IsEnabled(IncidentClassifier.Classify(incident.Type));
        // Kept in _incidentView and set as the grid source so both use the filtered view.
        _incidentView = view;
        IncidentGrid.ItemsSource = view;
        // When the grid does not sit in a DockPanel the filter still applies but no checkboxes are
        // shown.
        if (IncidentGrid.Parent is not DockPanel messages) return;
        var row = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
        // One checkbox per category value, each starting from the saved filter state.
        foreach (var category in Enum.GetValues<IncidentCategory>())
        {
            var box = new LocalCheckBox { Content = category.ToString(), IsChecked = filters.IsEnabled(category), Margin = new Thickness(0, 0, 8, 0) };
            box.Click += (_, _) =>
            {
                // A click writes the new state, refilters the grid at once and saves the layout.
                filters.SetEnabled(category, box.IsChecked == true);
                view.Refresh();
                SaveWorkspace(true);
            };
            row.Children.Add(box);
        }
        DockPanel.SetDock(row, Dock.Top);
        // Inserted at index 1, after the panel's first child, and docked to the top.
        messages.Children.Insert(1, row);
    }

    /// <summary>
    /// Casts throw if the widget's child is not a StackPanel.
    /// </summary>
    private StackPanel ReviewPanel => (StackPanel)IncidentReviewWidget.Child;
    private StackPanel DecisionPanel => (StackPanel)DecisionWidget.Child;

    /// <summary>
    /// Builds a button that acts on whatever incident the grid has selected at click time; with no
    /// selection a click does nothing.
    /// </summary>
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
        // MaxLength 4000 matches the limit AddInvestigationNoteAsync applies.
        var note = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 40, MaxLength = 4000 };
        // Children are stacked in the order added, which sets the panel's top-to-bottom layout.
        ReviewPanel.Children.Add(new LocalTextBlock { Text = "BETEILIGTE", Style = (Style)FindResource("Label") });
        ReviewPanel.Children.Add(_investigationParticipantsText);
        ReviewPanel.Children.Add(ActionButton("AUSGEWÄHLTEN FAHRER HINZUFÜGEN", AddSelectedParticipantAsync));
        ReviewPanel.Children.Add(new LocalTextBlock { Text = "UNTERSUCHUNGSNOTIZEN", Style = (Style)FindResource("Label") });
        ReviewPanel.Children.Add(_investigationNotesList);
        ReviewPanel.Children.Add(note);
        // The note box is local and captured here; it is cleared only when the note was stored.
        ReviewPanel.Children.Add(ActionButton("NOTIZ HINZUFÜGEN", async item => { if (await AddInvestigationNoteAsync(item, note.Text)) note.Clear(); }));
        ReviewPanel.Children.Add(new LocalTextBlock { Text = "REPLAY-PRÜFPUNKTE", Style = (Style)FindResource("Label") });
        ReviewPanel.Children.Add(_replayEvidenceList);
    }

    private void SetupAssignmentWorkflowUi()
    {
        // The row is appended to the review panel, so where it appears depends on which setup runs
        // first.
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
        // The toolbar is taken to be the Panel holding the layout toggle; the toggles are added to
        // it.
        var toolbar = (Panel)EditRaceLayoutToggle.Parent;
        void Add(string key, string label, double x, double y, double width, double height, Func<UIElement> create)
        {
            // Each key gets its default rectangle; the same key later overwrites the
            // _advancedWidgets entry.
            EnsureAdvancedLayout(key, x, y, width, height);
            // The content factory runs once here, when the widget is built.
            var widget = new Border { Background = (System.Windows.Media.Brush)FindResource("Panel"), Padding = new Thickness(8), Child = create() };
            RaceWidgetGrid.Children.Add(widget);
            _advancedWidgets[key] = widget;
            AddAdvancedToggle(toolbar, key, label);
        }
        // Defaults tile a grid with 20-pixel gaps: Replay starts at x 460 = 20 + 420 + 20,
        // Messages at 900 = 460 + 420 + 20, and the second row at y 460.
        Add("Driver", "FAHRER", 20, 20, 420, 420, () => RaceAdvancedWidgets.CreateDriverCenter(_raceContext, SendReplayAndTrackAsync, SaveDriverNoteAsync));
        Add("Replay", "REPLAY", 460, 20, 420, 420, () => RaceAdvancedWidgets.CreateReplay(_raceContext, _iracing, SendReplayAndTrackAsync, SaveReplayEvidenceAsync, _state));
        Add("Messages", "NACHRICHTEN", 900, 20, 400, 420, () => RaceAdvancedWidgets.CreateMessages(_raceContext, SendRaceControlCommandAsync, _automation));
        // Unlike ActionButton, these buttons run their action without needing a selected incident.
        Add("Automation", "AUTOMATIK", 20, 460, 520, 420, () => BuildAutomationDesk((caption, action) =>
        {
            var button = new LocalButton { Content = caption };
            button.Click += async (_, _) => await ExecuteUiActionAsync(action, caption);
            return button;
        }));
        Add("Reports", "BERICHTE", 560, 460, 520, 420, () => RaceAdvancedWidgets.CreateSessionAndReports(_raceContext, _automation, _state,
            CreateEffectiveIRacingDiagnosticSnapshot, CreateRaceControlReadinessReport, () => SaveWorkspace(true), CurrentOperatorName));
    }

    /// <summary>
    /// Rebuilds the detail editor of the selected widget from the widget editor scope: a row for
    /// each of its setters, in sections; the map, image, driver and list sections for their kinds.
    /// </summary>
    private void RefreshTowerEditor()
    {
        // Cleared first so each rebuild does not add rows to the old ones.
        _towerEditorBody.Children.Clear();
        _towerEditor.Visibility = _selectedElement is null ? Visibility.Collapsed : Visibility.Visible;
        if (_selectedElement is not { } element) return;
        // The ??= writes a new appearance and list style onto an element that had none, so opening
        // the editor fills them in.
        var editor = new WidgetEditorScope
        {
            owner = this,
            element = element,
            appearance = element.Appearance ??= new(),
            tower = element.Tower ??= new()
        };
        var look = editor.appearance;
        var tower = editor.tower;
        // Adds to editor.section as it is at call time, so each button lands in the section
        // current then.
        void Button(string caption, RoutedEventHandler click)
        {
            var button = new LocalButton { Content = caption, Margin = new Thickness(0, 2, 0, 2) };
            button.Click += click;
            editor.section.Children.Add(button);
        }
        (string, string)[] preset = [("Preset", "Preset")];
        (string, string)[] names = [("Full", "VOLLER NAME"), ("Last", "NACHNAME"), ("Short", "INITIAL UND NACHNAME"), ("Code", "KÜRZEL")];
        (string, string)[] shapes = [("Preset", "Preset"), ("Rectangle", "ECKIG"), ("Rounded", "ABGERUNDET"), ("Slanted", "SCHRÄG")];
        // Pairs above are stored value and shown label; preset is placed before the choices that
        // allow it.
        editor.AddSection("POSITION UND GRÖSSE");
        // Ranges stay within 960 by 540; width and height cannot fall below 20.
        editor.AddNumber("X", element.X, 0, 960, editor.SetX);
        editor.AddNumber("Y", element.Y, 0, 540, editor.SetY);
        editor.AddNumber("BREITE", element.Width, 20, 960, editor.SetWidth);
        editor.AddNumber("HÖHE", element.Height, 20, 540, editor.SetHeight);
        Button("NACH VORNE", editor.MoveElement(1));
        Button("NACH HINTEN", editor.MoveElement(-1));
        editor.AddSection("SCHRIFT");
        // Scale is stored as a fraction and shown as a percent: 1.25 shows as 125, limited to
        // 50–300.
        editor.AddNumber("SCHRIFTGRÖSSE %", look.FontScale * 100, 50, 300, editor.SetFontScalePercent);
        editor.AddChoice("SCHRIFTART", look.FontFamily, [.. preset, ("Segoe UI", "Segoe UI"), ("Arial", "Arial"), ("Bahnschrift", "Bahnschrift"), ("Consolas", "Consolas"), ("Impact", "Impact")], editor.SetFontFamily);
        editor.AddChoice("SCHRIFTSTIL", look.FontStyle, [.. preset, ("Normal", "NORMAL"), ("Italic", "KURSIV")], editor.SetFontStyle);
        editor.AddChoice("SCHRIFTSTÄRKE", look.FontWeight, [.. preset, ("Normal", "NORMAL"), ("SemiBold", "HALBFETT"), ("Bold", "FETT"), ("Black", "EXTRAFETT")], editor.SetFontWeight);
        editor.AddChoice("AUSRICHTUNG", look.TextAlignment, [.. preset, ("Left", "LINKS"), ("Center", "MITTE"), ("Right", "RECHTS")], editor.SetTextAlignment);
        editor.AddSection("FORM");
        editor.AddChoice("FORM", look.Shape, shapes, editor.SetShape);
        editor.AddNumber("NEIGUNG", look.Slant, 0, 60, editor.SetSlant);
        editor.AddNumber("ECKENRADIUS", look.CornerRadius, 0, 60, editor.SetCornerRadius);
        editor.AddNumber("INNENABSTAND (-1 = STANDARD)", look.Padding, -1, 60, editor.SetPadding);
        editor.AddNumber("RAHMENBREITE (-1 = STANDARD)", look.BorderWidth, -1, 20, editor.SetBorderWidth);
        editor.AddCheck("KOPFZEILE", look.ShowHeader, editor.SetShowHeader);
        editor.AddNumber("KOPFZEILENHÖHE", look.HeaderHeight, 0, 100, editor.SetHeaderHeight);
        // Images and the three list kinds get no logo section here; images pick theirs below and
        // lists have their own logo buttons.
        if (element.Kind is not ("Image" or "Timing Tower" or "Starting Grid" or "Results"))
        {
            editor.AddSection("LOGO");
            var browse = new LocalButton { Content = "LOGO WÄHLEN", Margin = new Thickness(0, 2, 0, 2) };
            browse.Click += editor.BrowseLogo(browse);
            editor.section.Children.Add(browse);
            Button("LOGO ENTFERNEN", editor.ClearLogo_Click);
            editor.AddNumber("LOGOBREITE", look.LogoWidth, 0, 400, editor.SetLogoWidth);
        }
        editor.AddSection("FARBEN");
        editor.AddColor("AKZENT", element.Accent, editor.SetAccent);
        editor.AddColor("HINTERGRUND", look.Background, editor.SetBackground);
        editor.AddColor("KOPFZEILE HINTERGRUND", look.HeaderBackground, editor.SetHeaderBackground);
        editor.AddColor("KOPFZEILE TEXT", look.HeaderColor, editor.SetHeaderColor);
        editor.AddColor("TEXTFARBE", look.TextColor, editor.SetTextColor);
        editor.AddColor("DETAILFARBE", look.DetailColor, editor.SetDetailColor);
        editor.AddColor("WERT HINTERGRUND", look.ValueBackground, editor.SetValueBackground);
        editor.AddColor("WERTFARBE", look.ValueColor, editor.SetValueColor);
        editor.AddColor("RAHMEN", look.BorderColor, editor.SetBorderColor);
        // The slider shows transparency, the inverse of opacity: opacity 0.8 shows as 20.
        editor.AddPercentSlider("TRANSPARENZ", (1 - look.Opacity) * 100, 0, 100, editor.SetOpacityPercent);
        editor.AddPercentSlider("HINTERGRUND-TRANSPARENZ", (1 - look.BackgroundOpacity) * 100, 0, 100, editor.SetBackgroundOpacityPercent);
        Button("AUSSEHEN ZURÜCKSETZEN", editor.ResetAppearance_Click);
        editor.AddSection("INHALT");
        // Driver cards skip this check and get their own custom-text check with a separate setter
        // in their section.
        if (element.Kind != "Driver Card") editor.AddCheck("EIGENER TEXT", look.UseCustomText, editor.SetUseCustomText);
        var valueText = new TextBox { Text = look.ValueText, FontSize = 11 };
        editor.HookValueText(valueText);
        editor.AddRow("WERT-TEXT", valueText);
        editor.AddCheck("HAUPTZEILE", look.ShowMain, editor.SetShowMain);
        editor.AddCheck("DETAILZEILE", look.ShowDetail, editor.SetShowDetail);
        editor.AddCheck("WERT", look.ShowValue, editor.SetShowValue);
        switch (element.Kind)
        {
            case "Track Map":
                editor.AddSection("STRECKENKARTE");
                editor.AddCheck("FAHRZEUGE", look.ShowMapCars, editor.SetShowMapCars);
                editor.AddChoice("BESCHRIFTUNG", look.MapLabels, [("None", "KEINE"), ("Number", "STARTNUMMER"), ("Position", "POSITION"), ("Name", "NAME")], editor.SetMapLabels);
                editor.AddNumber("MAX. FAHRZEUGE", look.MapMaxCars, 0, 64, editor.SetMapMaxCars);
                editor.AddNumber("MARKERGRÖSSE", look.MapMarkerSize, 2, 40, editor.SetMapMarkerSize);
                editor.AddNumber("LINIENBREITE", look.MapStrokeWidth, 0, 20, editor.SetMapStrokeWidth);
                break;
            case "Image":
                editor.AddSection("BILD / LOGO");
                var image = new LocalButton { Content = "BILD WÄHLEN", Margin = new Thickness(0, 2, 0, 2) };
                image.Click += editor.BrowseLogo(image);
                editor.section.Children.Add(image);
                editor.AddChoice("BILDANPASSUNG", look.ImageFit, [("Uniform", "EINPASSEN"), ("UniformToFill", "FÜLLEN"), ("Fill", "STRECKEN"), ("None", "ORIGINAL")], editor.SetImageFit);
                break;
            case "Driver Card":
                editor.AddSection("FAHRERKARTE");
                editor.AddChoice("NAME", look.NameMode, names, editor.SetNameMode);
                editor.AddCheck("STARTNUMMER", look.ShowNumber, editor.SetShowNumber);
                editor.AddCheck("KLASSE", look.ShowClass, editor.SetShowClass);
                editor.AddCheck("RUNDE", look.ShowLap, editor.SetShowLap);
                editor.AddCheck("EIGENER TEXT", look.UseCustomText, editor.SetDriverUseCustomText);
                break;
        }
        // Everything after this applies only to the three list kinds.
        if (element.Kind is not ("Timing Tower" or "Starting Grid" or "Results")) return;
        editor.AddSection("LISTE");
        Button("LOGO WÄHLEN", editor.SelectTowerLogo_Click);
        Button("LOGO ENTFERNEN", editor.ClearTowerLogo_Click);
        editor.AddNumber("LOGOHÖHE", tower.LogoHeight, 0, 300, editor.SetTowerLogoHeight);
        editor.AddChoice("FORM", tower.Shape, shapes, editor.SetTowerShape);
        editor.AddChoice("NAME", tower.NameMode, [.. preset, .. names], editor.SetTowerNameMode);
        editor.AddChoice("ABSTAND", tower.GapMode, [.. preset, ("Leader", "ZUM FÜHRENDEN"), ("Interval", "ZUM VORDERMANN")], editor.SetTowerGapMode);
        // Rows range from 1 to 64.
        editor.AddNumber("ZEILEN", tower.MaxRows, 1, 64, editor.SetTowerMaxRows);
        editor.AddNumber("ZEILENHÖHE", tower.RowHeight, 10, 60, editor.SetTowerRowHeight);
        editor.AddNumber("ZEILENABSTAND", tower.RowSpacing, 0, 20, editor.SetTowerRowSpacing);
        editor.AddNumber("SCHRIFTGRÖSSE", tower.FontSize, 8, 40, editor.SetTowerFontSize);
        editor.AddNumber("NEIGUNG", tower.Slant, 0, 60, editor.SetTowerSlant);
        editor.AddNumber("ECKENRADIUS", tower.CornerRadius, 0, 60, editor.SetTowerCornerRadius);
        editor.AddNumber("NAMENSBREITE (0 = AUTO)", tower.NameWidth, 0, 400, editor.SetTowerNameWidth);
        editor.AddNumber("NUMMERNBREITE (0 = AUTO)", tower.NumberWidth, 0, 200, editor.SetTowerNumberWidth);
        editor.AddNumber("ABSTANDSBREITE (0 = AUTO)", tower.GapWidth, 0, 200, editor.SetTowerGapWidth);
        editor.AddSection("SPALTEN");
        // The scope keeps the column order, the names and the combo box so the move buttons can
        // reorder the columns and refill the box.
        editor.order = BroadcastPresentation.ColumnOrderOf(tower);
        editor.orderNames = BroadcastPresentation.TowerColumns;
        editor.orderBox = new LocalComboBox { FontSize = 11 };
        // Filled before the row is added, starting at index 0.
        editor.RefreshColumnOrder(0);
        editor.AddRow("REIHENFOLGE", editor.orderBox);
        Button("NACH OBEN", editor.MoveColumn(-1));
        Button("NACH UNTEN", editor.MoveColumn(1));
        editor.AddCheck("KOPFZEILE", tower.ShowHeader, editor.SetTowerShowHeader);
        editor.AddCheck("UHR", tower.ShowClock, editor.SetTowerShowClock);
        editor.AddCheck("POSITION", tower.ShowPosition, editor.SetTowerShowPosition);
        editor.AddCheck("NUMMER", tower.ShowNumber, editor.SetTowerShowNumber);
        editor.AddCheck("NAME", tower.ShowName, editor.SetTowerShowName);
        // A missing badge setting shows as off, a missing gap setting as on.
        editor.AddCheck("LOGO", tower.ShowBadge ?? false, editor.SetTowerShowBadge);
        editor.AddCheck("ABSTAND", tower.ShowGap ?? true, editor.SetTowerShowGap);
        editor.AddCheck("KLASSE", tower.ShowClass, editor.SetTowerShowClass);
        editor.AddCheck("LETZTE RUNDE", tower.ShowLastLap, editor.SetTowerShowLastLap);
        editor.AddCheck("BESTE RUNDE", tower.ShowBestLap, editor.SetTowerShowBestLap);
        editor.AddCheck("BOX", tower.ShowPit, editor.SetTowerShowPit);
        editor.AddCheck("KLASSENFARBEN", tower.ClassColors, editor.SetTowerClassColors);
        editor.AddSection("LISTENFARBEN");
        editor.AddColor("AKZENT", tower.Accent, editor.SetTowerAccent);
        editor.AddColor("HINTERGRUND", tower.Background, editor.SetTowerBackground);
        editor.AddColor("NAME HINTERGRUND", tower.NameBackground, editor.SetTowerNameBackground);
        editor.AddColor("TEXTFARBE", tower.TextColor, editor.SetTowerTextColor);
        editor.AddColor("NUMMER HINTERGRUND", tower.NumberBackground, editor.SetTowerNumberBackground);
        editor.AddColor("NUMMERNFARBE", tower.NumberColor, editor.SetTowerNumberColor);
        editor.AddColor("ABSTAND HINTERGRUND", tower.GapBackground, editor.SetTowerGapBackground);
        editor.AddColor("ABSTANDSFARBE", tower.GapColor, editor.SetTowerGapColor);
        Button("LISTE ZURÜCKSETZEN", editor.ResetTower_Click);
    }
}
