/*
 * Builds the race-operations view and its incident desk in code, and re-lays command panels into
 * width-dependent columns. BuildOperationsView assembles a toolbar with a section picker and a
 * target-car box above a content area and a status line. Its local handlers hand the current
 * controls to an OperationsWindowScope before each delegated call. BuildIncidentDesk pairs a
 * filtered incident queue with tabbed review, decision and history panes, and keeps the list
 * selection in step with the live race context or the demo context. Both builders subscribe to
 * events on those two contexts and to OperationsModeChanged, so state flows in from them rather
 * than from the controls alone.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Calnevo.Localization;

namespace DalraTor;

public partial class BroadcastWorkspace : UserControl
{
    /// <summary>
    /// Controls are declared as locals first and assigned later, so the local functions below can
    /// capture them. Scope() copies their current values into the shared scope before every
    /// delegated call.
    /// </summary>
    private FrameworkElement BuildOperationsView(bool detached)
    {
        // The view's controls, shared with the operations-window scope that holds its wiring.
        LocalTextBlock status = null!; LocalComboBox sections = null!; ComboBox target = null!; bool syncing; ContentControl content = null!; Dictionary<int, UIElement> views = null!;
        // One scope instance serves the whole view. Its control fields are refreshed by Scope()
        // rather than set once here.
        var scope = new OperationsWindowScope { workspace = this };
        var root = new DockPanel
        {
            LastChildFill = true,
            Margin = new Thickness(10),
            MinWidth = 360
        };
        root.Resources.MergedDictionaries.Add(BroadcastResources.Create());
        // Keyed by type, this style applies implicitly to every ListBoxItem under root, including
        // lists built by the sections.
        var listStyle = new Style(typeof(ListBoxItem));
        listStyle.Setters.Add(new Setter(ForegroundProperty, Brushes.White));
        listStyle.Setters.Add(new Setter(PaddingProperty, new Thickness(5)));
        listStyle.Setters.Add(new Setter(
            HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        // The template replaces the default item chrome with a rounded Border. Its background is
        // bound to the item's own Background, so the trigger setters below become visible.
        var listTemplate = new FrameworkElementFactory(typeof(Border));
        listTemplate.SetBinding(BackgroundProperty, new Binding("Background")
        {
            RelativeSource = RelativeSource.TemplatedParent
        });
        listTemplate.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
        var listPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
        listPresenter.SetValue(MarginProperty, new Thickness(5));
        listTemplate.AppendChild(listPresenter);
        listStyle.Setters.Add(new Setter(TemplateProperty, new ControlTemplate(
            typeof(ListBoxItem)) { VisualTree = listTemplate }));
        var selectedTrigger = new Trigger
        {
            Property = ListBoxItem.IsSelectedProperty,
            Value = true
        };
        selectedTrigger.Setters.Add(new Setter(
            BackgroundProperty, new SolidColorBrush(Color.FromRgb(70, 35, 38))));
        listStyle.Triggers.Add(selectedTrigger);
        // The hover trigger is added after the selected trigger, and a later trigger wins for the
        // same property, so a selected item under the mouse shows the hover colour.
        var hoverTrigger = new Trigger
        {
            Property = UIElement.IsMouseOverProperty,
            Value = true
        };
        hoverTrigger.Setters.Add(new Setter(
            BackgroundProperty, new SolidColorBrush(Color.FromRgb(54, 54, 54))));
        listStyle.Triggers.Add(hoverTrigger);
        root.Resources.Add(typeof(ListBoxItem), listStyle);
        TextOptions.SetTextFormattingMode(
            root, TextFormattingMode.Display);
        status = new LocalTextBlock
        {
            Foreground = Brushes.Silver,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 5, 0, 0)
        };
        // The status line is docked before the content is added, so the content stays the last
        // child and takes the remaining space.
        DockPanel.SetDock(status, Dock.Bottom);
        root.Children.Add(status);

        var toolbar = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        // Index 0, "Vorfälle", is the section shown first, because SelectedIndex is set to 0
        // further down.
        sections = new LocalComboBox
        {
            Width = 185,
            ItemsSource = new[]
            {
                "Vorfälle", "Fahrerbefehle", "Session / Safety Car",
                "Nachrichten", "Replay-Belege", "Fahrerprotokoll",
                "Automatik", "Berichte & Diagnose"
            }
        };
        toolbar.Children.Add(sections);
        // Items placed here must expose a DisplayName property for the drop-down to show text.
        target = new ComboBox
        {
            Width = 235,
            Margin = new Thickness(8, 0, 0, 0),
            DisplayMemberPath = "DisplayName",
            ToolTip = "Zielfahrzeug"
        };
        toolbar.Children.Add(target);
        syncing = false;
        // The car list is rebuilt each time the drop-down opens, so it reflects the latest
        // drivers.
        target.DropDownOpened += async (_, _) => await RefreshDriversAsync();
        target.SelectionChanged += async (_, _) => await TargetChangedAsync();
        _raceContext.SnapshotChanged += OnSnapshot;
        _raceContext.SelectionChanged += OnSelectionChanged;
        _operationsDemo.Context.SelectionChanged += OnPreviewSelectionChanged;
        // Runs once here so the status text is right before the first section appears.
        // ApplyOperationsMode runs it again on each mode switch.
        RefreshCommandVisibility();
        content = new ContentControl
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch
        };
        // Holds built section views by index. It is emptied whenever the operations mode changes.
        views = [];
        // A detached window leaves out the pop-out and workspace buttons.
        if (!detached)
        {
            toolbar.Children.Add(Button("↗", OpenStandaloneAsync));
            // The hub shows this view, not the workspace's race-control toolbar, so further
            // race workspaces open from here.
            toolbar.Children.Add(Button("ARBEITSBEREICH ÖFFNEN", OpenRaceWorkspaceAsync));
        }
        DockPanel.SetDock(toolbar, Dock.Top);
        root.Children.Add(toolbar);
        root.Children.Add(content);
        // The handler is attached before SelectedIndex is set, so moving from -1 to 0 raises
        // SelectionChanged and builds the first section.
        sections.SelectionChanged += async (_, _) => await ShowSectionAsync();
        sections.SelectedIndex = 0;
        OperationsModeChanged += ApplyOperationsMode;
        ApplyOperationsMode();
        return root;

        // Rewrites all six scope fields from the locals on each call, so the scope never holds
        // stale or unassigned controls.
        OperationsWindowScope Scope()
        {
            (scope.target, scope.sections, scope.root, scope.status, scope.content, scope.views) = (target, sections, root, status, content, views);
            return scope;
        }
        // These wrappers only adapt synchronous scope calls to Func<Task> or async handlers,
        // returning a completed task.
        Task RefreshDriversAsync() { Scope().SyncTargetCars(); return Task.CompletedTask; }
        Task TargetChangedAsync() { Scope().OnTargetSelectionChanged(target, null!); return Task.CompletedTask; }
        void OnSnapshot(RaceControlSnapshot snapshot) => Scope().OnSnapshot(snapshot);
        void OnSelectionChanged() => Scope().SyncUnlessOverview();
        void OnPreviewSelectionChanged() => Scope().SyncIfOverview();
        // Without operations access the view says so; the command paths refuse on their own.
        void RefreshCommandVisibility() => status.Text = _operationsAccess() ? "" : "Keine Freigabe: Rennbefehle gesperrt.";
        Button Button(string caption, Func<Task> action) => Scope().CreateActionButton(caption, action);
        Task OpenStandaloneAsync() => Scope().ShowOperationsWindowAsync();
        Task OpenRaceWorkspaceAsync() { OpenRaceWorkspace_Click(this, new RoutedEventArgs()); return Task.CompletedTask; }
        Task ShowSectionAsync() { Scope().OnSectionChanged(sections, null!); return Task.CompletedTask; }
        // Switching between example and live data rebuilds the sections against the other context.
        void ApplyOperationsMode()
        {
            // The cache is cleared first so the rebuilt section is not taken from views built
            // against the other context.
            views.Clear();
            Scope().SyncTargetCars();
            Scope().OnSectionChanged(sections, null!);
            RefreshCommandVisibility();
        }
    }

    /// <summary>
    /// Returns a two-column grid with the queue on the left and a detail pane on the right.
    /// Commands report through feedback, and their buttons come from the supplied factory.
    /// </summary>
    private FrameworkElement BuildIncidentDesk(
        TextBlock feedback,
        Func<string, Func<Task>, Button> button)
    {
        // The desk's controls and review state, shared with the incident review scope.
        TextBox search = null!, note = null!, reason = null!;
        ListBox list = null!, notes = null!, votes = null!, audit = null!, evidence = null!;
        DockPanel detail = null!;
        TextBlock title = null!, participants = null!, penalty = null!;
        TabControl tabs = null!;
        ComboBox assignee = null!;
        LocalComboBox state = null!, choice = null!;
        LocalTextBlock consensus = null!;
        WrapPanel voteButtons = null!, penaltyButtons = null!;
        // selected is the incident the detail pane shows. reviewDirty marks unsaved edits.
        // loadingReview suppresses that mark while the pane is being filled.
        IncidentItem? selected = null;
        bool reviewDirty = false, loadingReview = false;
        string lastSession = "";
        // The desk is the operations view's "Vorfälle" section.
        const string activeSection = "Vorfälle";
        var review = new IncidentReviewScope { workspace = this, feedback = feedback };
        void Label(Panel parent, string text)
            => parent.Children.Add(new LocalTextBlock
            {
                Text = text,
                FontSize = 11,
                Foreground = Brushes.Silver,
                Margin = new Thickness(0, 8, 0, 3)
            });

        // Returns a new WrapPanel that is already attached to parent.
        WrapPanel Row(Panel parent)
        {
            var row = new WrapPanel();
            parent.Children.Add(row);
            return row;
        }

        // The second row starts at height zero and is only given space by ApplyLayout in narrow
        // mode.
        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition
        { Width = new GridLength(300) });
        root.ColumnDefinitions.Add(new ColumnDefinition());
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0) });
        var left = new DockPanel { Margin = new Thickness(0, 0, 10, 0) };
        // Starts on "Alle Vorfälle" at index 1. SelectionChanged is attached later, so this
        // initial value does not trigger a reload.
        var queueFilter = new LocalComboBox
        {
            ItemsSource = new[]
            {
                "Offene Vorfälle", "Alle Vorfälle", "Meine Vorfälle",
                "Abgeschlossen", "In Prüfung", "Archiv"
            },
            SelectedIndex = 1
        };
        search = new TextBox
        {
            ToolTip = "Fahrer, Nummer oder Vorfall suchen",
            Margin = new Thickness(0, 3, 0, 5)
        };
        CollectionViewSource? source = null;
        var leftToolbar = new StackPanel();
        leftToolbar.Children.Add(queueFilter);
        leftToolbar.Children.Add(new LocalTextBlock
        {
            Text = "Suche",
            FontSize = 10,
            Foreground = Brushes.Silver
        });
        leftToolbar.Children.Add(search);
        leftToolbar.Children.Add(button("+ Vorfall", CreateOperationsIncidentAsync));
        // Returning to live also unchecks the demo toggle, then reloads while keeping the current
        // selection.
        leftToolbar.Children.Add(button("Zurück zu Live", async () =>
        {
            _raceContext.ReturnToLive();
            _operationsDemo.ShowLiveButton.IsChecked = false;
            await ApplyOperationsFiltersAsync(preserveSelection: true);
        }));
        DockPanel.SetDock(leftToolbar, Dock.Top);
        left.Children.Add(leftToolbar);
        // Keeps the list's selection independent of the collection view's current item.
        list = new ListBox
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            IsSynchronizedWithCurrentItem = false
        };
        // Each card shows a meta line, then lines for Type, DriverName and Status. Only Type keeps
        // the default size and colour.
        var listTemplate = new DataTemplate(typeof(IncidentItem));
        var card = new FrameworkElementFactory(typeof(StackPanel));
        card.SetValue(MarginProperty, new Thickness(4));
        var metaPanel = new FrameworkElementFactory(typeof(WrapPanel));
        var incidentMeta = new FrameworkElementFactory(typeof(TextBlock));
        // For example, a DisplayTime of "12:03" and Cars of "#4" render as "12:03 · #4".
        var nativeMetaText = new MultiBinding { StringFormat = "{0} · {1}" };
        nativeMetaText.Bindings.Add(new Binding("DisplayTime"));
        nativeMetaText.Bindings.Add(new Binding("Cars"));
        incidentMeta.SetBinding(TextBlock.TextProperty, nativeMetaText);
        incidentMeta.SetValue(ForegroundProperty, Brushes.Silver);
        incidentMeta.SetValue(TextBlock.FontSizeProperty, 10.0);
        metaPanel.AppendChild(incidentMeta);
        var lapLabel = new FrameworkElementFactory(typeof(LocalTextBlock));
        lapLabel.SetValue(TextBlock.TextProperty, "Runde");
        lapLabel.SetValue(TextBlock.FontSizeProperty, 10.0);
        lapLabel.SetValue(ForegroundProperty, Brushes.Silver);
        lapLabel.SetValue(MarginProperty, new Thickness(8, 0, 3, 0));
        metaPanel.AppendChild(lapLabel);
        var lap = new FrameworkElementFactory(typeof(TextBlock));
        // A null lap shows as a dash after the "Runde" label.
        lap.SetBinding(TextBlock.TextProperty, new Binding("Lap")
        {
            TargetNullValue = "—"
        });
        lap.SetValue(TextBlock.FontSizeProperty, 10.0);
        lap.SetValue(ForegroundProperty, Brushes.Silver);
        metaPanel.AppendChild(lap);
        card.AppendChild(metaPanel);
        foreach (var property in new[] { "Type", "DriverName", "Status" })
        {
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new Binding(property));
            text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            if (property != "Type")
            {
                text.SetValue(TextBlock.FontSizeProperty, 11.0);
                text.SetValue(ForegroundProperty, Brushes.Silver);
            }
            card.AppendChild(text);
        }

        listTemplate.VisualTree = card;
        list.ItemTemplate = listTemplate;
        source = new CollectionViewSource { Source = OperationsContext.Incidents };
        // The queue filter decides first, and the search text can only narrow its result further.
        source.Filter += (_, e) =>
        {
            string value = search.Text.Trim();
            // The current user's steward name is looked up on each item; it becomes "" when no
            // option matches the user id.
            string currentStewardName = StewardOptions
                .FirstOrDefault(s => s.UserId
                    == LocalStewardIdentity.CurrentUserId(Script.NetInfo.UserId))?.Name ?? "";
            e.Accepted = (queueFilter.SelectedItem as string) switch
            {
                "Meine Vorfälle" =>
                    string.Equals(e.Item is IncidentItem ownedIncident
                        ? ownedIncident.AssignedTo : "",
                        currentStewardName, StringComparison.OrdinalIgnoreCase),
                "Offene Vorfälle" or null =>
                    e.Item is IncidentItem incident
                    && !IsDecision(incident.Status),
                "Abgeschlossen" =>
                    e.Item is IncidentItem closedIncident
                    && IsDecision(closedIncident.Status),
                "In Prüfung" =>
                    e.Item is IncidentItem reviewIncident
                    && Status(reviewIncident.Status) is "PRÜFUNG" or "RÜCKFRAGE",
                "Archiv" => false,
                _ => true
            };
            if (!e.Accepted)
                return;
            if (string.IsNullOrEmpty(value))
                return;
            if (e.Item is not IncidentItem item) return;
            // Search runs over car, driver, lap, type and description together. Car numbers "12"
            // and "#12" both render as "#12", so either search form finds them.
            string text = $"{Car(item.CarNumber)} {item.DriverName} {item.Lap} {item.Type} {item.Description}";
            e.Accepted = text.Contains(value,
                StringComparison.OrdinalIgnoreCase);
        };
        list.ItemsSource = source.View;
        left.Children.Add(list);
        root.Children.Add(left);
        // With a live session snapshot, this rebuilds the shared incident collection from the
        // snapshot. For the open and closed queues it queries the server instead, using a status
        // list and the search text. Without a session, it only re-runs the local filter.
        async Task ApplyOperationsFiltersAsync(bool preserveSelection)
        {
            if (_raceContext.Snapshot is { Session: not null } snapshot)
            {
                var rows = snapshot.Incidents;
                string filter = queueFilter.SelectedItem as string ?? "Alle Vorfälle";
                if (filter is "Offene Vorfälle" or "Abgeschlossen")
                    rows = await _raceContext.OperationsClient.GetSnapshotAsync(
                        snapshot.Session.SessionId,
                        new RaceControlFilters(
                            null,
                            filter == "Offene Vorfälle" ? ["OFFEN"] : ["ABGESCHLOSSEN"],
                            null,
                            false,
                            search.Text));
                _raceContext.Incidents.Clear();
                foreach (var incident in rows)
                {
                    // Under "Archiv" nothing is added, so the collection is left empty.
                    if (queueFilter.SelectedItem as string != "Archiv")
                        _raceContext.Incidents.Add(incident);
                }

                // When the selection is not preserved it is cleared, as a queue change does.
                _raceContext.SelectedIncident =
                    preserveSelection ? _raceContext.SelectedIncident : null;
            }
            else
                source?.View.Refresh();
            // Scrolling brings the kept selection back into view after the rows are rebuilt.
            if (preserveSelection && OperationsContext.SelectedIncident is { } selected)
            {
                list.ScrollIntoView(selected);
            }
        }
        // Typing keeps the selection, while a queue change drops it. Both calls are started
        // without being awaited.
        search.TextChanged += (_, _) => _ = ApplyOperationsFiltersAsync(true);
        queueFilter.SelectionChanged +=
            (_, _) => _ = ApplyOperationsFiltersAsync(false);
        detail = new DockPanel();
        Grid.SetColumn(detail, 1);
        root.Children.Add(detail);
        // Everything about an incident belongs in this pane. Do not bind
        // controls to the temporary ListBox selection item: moving the
        // mouse over that virtualized list replaces/deselects the item
        // before its button's Click event is delivered.
        title = new TextBlock
        {
            Text = "Vorfall auswählen",
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6)
        };
        DockPanel.SetDock(title, Dock.Top);
        detail.Children.Add(title);
        tabs = new TabControl();
        detail.Children.Add(tabs);
        selected = null;
        reviewDirty = false;
        loadingReview = false;

        // The review tab holds claim and release actions, the assignee and status editors,
        // participants, and notes.
        var caseTab = Tab("Prüfung");
        var wrap = Row(caseTab);
        wrap.Children.Add(button("Replay", OpenReplayAsync));
        wrap.Children.Add(button("Übernehmen", TakeAsync));
        wrap.Children.Add(button("Freigeben", ReleaseAsync));

        Label(caseTab, "Zuständig / Status");
        assignee = new ComboBox
        {
            ItemsSource = StewardOptions,
            DisplayMemberPath = "Name"
        };
        state = new LocalComboBox
        {
            ItemsSource = new[] { "NEU", "ZUGEWIESEN", "PRÜFUNG", "RÜCKFRAGE", "ENTSCHEIDEN" },
            Margin = new Thickness(0, 4, 0, 4)
        };
        // Changes made by the user mark the review as dirty. Changes made while PresentIncident
        // fills the pane are ignored via loadingReview.
        assignee.SelectionChanged += (_, _) => ReviewInputChanged();
        state.SelectionChanged += (_, _) => ReviewInputChanged();
        caseTab.Children.Add(assignee);
        caseTab.Children.Add(state);
        caseTab.Children.Add(button("Zuweisung speichern", SaveAssignAsync));
        Label(caseTab, "Beteiligte");
        participants = new TextBlock { TextWrapping = TextWrapping.Wrap };
        caseTab.Children.Add(participants);
        caseTab.Children.Add(button("+ Zielfahrzeug", AddInvolvedDriverAsync));
        Label(caseTab, "Notizen");
        notes = new ListBox
        {
            MaxHeight = 130,
            DisplayMemberPath = "DisplayText"
        };
        caseTab.Children.Add(notes);
        note = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 60,
            MaxLength = 2000
        };
        caseTab.Children.Add(note);
        caseTab.Children.Add(button("Notiz speichern", SaveNoteAsync));

        // This tab has an empty header. It holds the decision choice, the reasoning, votes,
        // consensus and penalty dispatch.
        var decisionTab = Tab("");
        choice = new LocalComboBox
        {
            ItemsSource = DecisionConsensusPolicy.Decisions
        };
        decisionTab.Children.Add(choice);
        reason = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 65,
            MaxLength = 4000,
            ToolTip = "Begründung"
        };
        decisionTab.Children.Add(reason);
        voteButtons = Row(decisionTab);
        voteButtons.Children.Add(button("Stimme abgeben", VoteAsync));
        voteButtons.Children.Add(button("Abschließen", DecideAsync));
        consensus = new LocalTextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 6)
        };
        decisionTab.Children.Add(consensus);
        votes = new ListBox { MaxHeight = 130, DisplayMemberPath = "DisplayText" };
        decisionTab.Children.Add(votes);
        Label(decisionTab, "Strafe");
        penalty = new TextBlock { TextWrapping = TextWrapping.Wrap };
        decisionTab.Children.Add(penalty);
        penaltyButtons = Row(decisionTab);
        penaltyButtons.Children.Add(button("An iRacing senden", PushPenaltyAsync));
        // The step strings "applied" and "retry" are what PenaltyStatusAsync maps to its handler
        // and demo action.
        penaltyButtons.Children.Add(button("In iRacing bestätigt", () => PenaltyStatusAsync("applied")));
        penaltyButtons.Children.Add(button("Erneuten Versuch freigeben", () => PenaltyStatusAsync("retry")));

        var reviewTab = Tab("Verlauf");
        audit = new ListBox { MinHeight = 100, MaxHeight = 250 };
        reviewTab.Children.Add(audit);
        Label(reviewTab, "Replay-Belege");
        evidence = new ListBox { DisplayMemberPath = "DisplayText", MinHeight = 60 };
        reviewTab.Children.Add(evidence);

        // A double-click opens the replay for whichever incident is selected.
        list.SelectionChanged += (_, _) => Selected();
        list.MouseDoubleClick += (_, _) => _ = OpenReplayAsync();
        // Both contexts feed detail updates into PresentIncident, which ignores every item except
        // the shown one.
        _raceContext.IncidentDetailsChanged += PresentIncident;
        _operationsDemo.Context.IncidentDetailsChanged += PresentIncident;
        _raceContext.SelectionChanged += OnSelectionChanged;
        _operationsDemo.Context.SelectionChanged += OnPreviewSelectionChanged;
        lastSession = "";
        // The list only reloads when the selected session id actually changes. The first snapshot
        // always differs from the initial "" unless its id is also empty.
        _raceContext.SnapshotChanged += async _ =>
        {
            if (string.Equals(lastSession,
                OperationsContext.SelectedSessionId,
                StringComparison.Ordinal))
                return;
            lastSession = OperationsContext.SelectedSessionId;
            if (!root.IsVisible || !string.Equals(activeSection, "Vorfälle",
                StringComparison.Ordinal))
                return;
            await ApplyOperationsFiltersAsync(false);
        };
        // In design mode, with the live toggle off, the demo mirrors the list's selection.
        // Otherwise the live selection is cleared.
        OperationsModeChanged += () =>
        {
            if (IOperations.DesignMode && _operationsDemo.ShowLiveButton.IsChecked != true)
                _operationsDemo.ShowSyntheticSelection(
                    list.SelectedItem as IncidentItem);
            else
                _raceContext.ClearSelection();
        };
        root.SizeChanged += (_, _) => ApplyLayout();
        // Setting this raises SelectionChanged, so Selected() fills the detail pane straight away.
        if (OperationsContext.SelectedIncident is { } previewSelection)
        {
            list.SelectedItem = previewSelection;
        }
        // Before the first measure ActualWidth is 0, which fails the > 0 test, so the desk starts
        // in the wide layout.
        ApplyLayout(true);
        return root;

        // For example, " entschieden " becomes "ENTSCHIEDEN", and null becomes "".
        static string Status(string? status) => (status ?? "").Trim().ToUpperInvariant();
        static bool IsDecision(string? status) => Status(status) is "GESCHLOSSEN" or "ENTSCHIEDEN";
        // Both "12" and "#12" become "#12", and null becomes "#".
        static string Car(string? number) => "#" + (number ?? "").TrimStart('#');
        StackPanel Tab(string header)
        {
            var panel = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            // Each tab's content sits in a vertical ScrollViewer, so long panes scroll inside the
            // tab.
            tabs.Items.Add(new TabItem { Header = header, Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
            return panel;
        }
        void ReviewInputChanged()
        {
            if (!loadingReview) reviewDirty = true;
        }
        // A new selection discards the dirty flag so the new incident is shown in full. A null
        // selection leaves the pane showing the previous incident.
        void Selected()
        {
            selected = list.SelectedItem as IncidentItem;
            reviewDirty = false;
            if (selected is null) return;
            OperationsContext.SelectedIncident = selected;
            PresentIncident(selected);
        }
        // loadingReview wraps all the assignments below, so the selection events they raise do not
        // mark the review dirty.
        void PresentIncident(IncidentItem item)
        {
            // Edits typed but not saved are kept while another member changes the incident.
            if (!ReferenceEquals(item, selected) || reviewDirty) return;
            loadingReview = true;
            title.Text = $"{item.Id} · {item.Type} · {Car(item.CarNumber)} {item.DriverName}";
            // Picks the first steward option that the assignment policy matches against
            // AssignedTo, or none.
            assignee.SelectedItem = StewardOptions.FirstOrDefault(option => StewardAssignmentPolicy.Matches(item.AssignedTo, option.Name));
            state.SelectedItem = Status(item.Status);
            participants.Text = string.Join(", ", (item.Participants ?? []).Select(participant => participant.DisplayName));
            notes.ItemsSource = (item.InvestigationNotes ?? []).OrderByDescending(entry => entry.Time).ToArray();
            choice.SelectedItem = DecisionConsensusPolicy.Decisions.FirstOrDefault(decision => decision == item.Decision);
            votes.ItemsSource = (item.Votes ?? []).ToArray();
            // Undecided incidents show a vote count, for example "2 Stimme(n)".
            consensus.Text = IsDecision(item.Status) ? "Entschieden: " + item.Decision : $"{(item.Votes ?? []).Count} Stimme(n)";
            penalty.Text = string.IsNullOrWhiteSpace(item.PenaltyCommand) ? "—" : item.PenaltyCommand + " · " + item.PenaltyStatus;
            audit.ItemsSource = (item.AuditTrail ?? []).OrderByDescending(entry => entry.Time).Select(entry => entry.DisplayText).ToArray();
            evidence.ItemsSource = (item.ReplayEvidence ?? []).ToArray();
            loadingReview = false;
        }
        void OnSelectionChanged()
        {
            // The list follows the live context only outside the overview example. The reference
            // check skips reassigning the item already shown.
            if (!_overviewExample && !ReferenceEquals(list.SelectedItem, _raceContext.SelectedIncident)) list.SelectedItem = _raceContext.SelectedIncident;
        }
        void OnPreviewSelectionChanged()
        {
            if (_overviewExample && !ReferenceEquals(list.SelectedItem, _operationsDemo.Context.SelectedIncident)) list.SelectedItem = _operationsDemo.Context.SelectedIncident;
        }
        // Narrow views put the details under the list instead of beside it.
        void ApplyLayout(bool initial = false)
        {
            // For example, a width of 600 stacks the detail pane under a full-width list, while
            // 900 keeps a 300-wide list beside it.
            var narrow = root.ActualWidth is > 0 and < 720;
            root.ColumnDefinitions[0].Width = narrow ? new GridLength(1, GridUnitType.Star) : new GridLength(300);
            root.ColumnDefinitions[1].Width = narrow ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
            root.RowDefinitions[1].Height = narrow ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            Grid.SetColumn(detail, narrow ? 0 : 1);
            Grid.SetRow(detail, narrow ? 1 : 0);
        }
        // In the overview example the same button acts on the demo incident instead.
        async Task OnSelectedAsync(Func<IncidentItem, Task> action, string demoAction, string value = "", string demoNote = "")
        {
            (review.note, review.reason, review.selected, review.source) = (note, reason, selected, source!);
            await review.RunOnSelectedAsync(action, item => _operationsDemo.Act(item, demoAction, value, demoNote));
            reviewDirty = review.reviewDirty;
        }
        Task OpenReplayAsync() => OnSelectedAsync(OpenIncidentReplayAsync, "replay");
        Task TakeAsync() => OnSelectedAsync(ClaimIncidentAsync, "claim");
        Task ReleaseAsync() => OnSelectedAsync(ReleaseIncidentAsync, "release");
        Task SaveAssignAsync()
        {
            // With no steward chosen, the name falls back to "Freie Zuweisung". With no state
            // chosen, it falls back to IncidentStatus.Open.
            var (name, status) = ((assignee.SelectedItem as StewardOption)?.Name ?? "Freie Zuweisung", state.SelectedItem as string ?? IncidentStatus.Open);
            return OnSelectedAsync(item => AssignIncidentFromWorkspaceAsync(item, name, status), "assign", name, status);
        }
        Task AddInvolvedDriverAsync() => OnSelectedAsync(AddSelectedParticipantAsync, "participant");
        Task SaveNoteAsync() => OnSelectedAsync(review.AddNoteAsync, "note", "", note.Text);
        // An unselected decision is passed on as "".
        string Choice() => choice.SelectedItem as string ?? "";
        Task VoteAsync() => OnSelectedAsync(item => SaveDecisionFromWorkspaceAsync(item, Choice(), reason.Text), "vote", Choice(), reason.Text);
        Task DecideAsync() => OnSelectedAsync(item => FinalizeDecisionFromWorkspaceAsync(item, Choice(), reason.Text), "finalize", Choice(), reason.Text);
        Task PushPenaltyAsync() => OnSelectedAsync(review.SendPenaltyAsync, "penalty");
        // "applied" confirms the penalty and uses the "confirm" demo action. Any other step
        // releases the dispatch and passes the step name through as the demo action.
        Task PenaltyStatusAsync(string step) => OnSelectedAsync(step == "applied" ? ConfirmPenaltyAsync : ReleasePenaltyDispatchAsync, step == "applied" ? "confirm" : step);
    }

    /// <summary>
    /// Only a ScrollViewer wrapping a StackPanel is reshaped. The first two children stay on top as
    /// actions, and the rest are grouped into columns. Any other view is returned unchanged.
    /// </summary>
    private static UIElement CompactCommands(UIElement view)
    {
        if (view is not ScrollViewer { Content: StackPanel panel })
            return view;

        // Children are copied out and the panel cleared first, because a WPF element can have only
        // one parent before it is re-added elsewhere.
        var items = panel.Children.Cast<UIElement>().ToArray();
        panel.Children.Clear();
        var outer = new DockPanel { ToolTip = panel.ToolTip };

        var actions = new StackPanel();
        foreach (var action in items.Take(2))
            actions.Children.Add(action);
        DockPanel.SetDock(actions, Dock.Top);
        outer.Children.Add(actions);

        var groupRows = new WrapPanel();
        var groups = new List<StackPanel>();
        StackPanel? currentGroup = null;
        foreach (var item in items.Skip(2))
        {
            // Each TextBlock starts a new group. For example, [A, B, Label1, x, Label2, y] gives
            // actions A and B and groups [Label1, x] and [Label2, y].
            if (currentGroup == null || item is TextBlock)
            {
                currentGroup = new StackPanel
                {
                    Margin = new Thickness(0, 0, 10, 10)
                };
                groups.Add(currentGroup);
                groupRows.Children.Add(currentGroup);
            }
            currentGroup.Children.Add(item);
        }

        // Horizontal scrolling is disabled so the WrapPanel receives the viewport width and wraps
        // groups into rows.
        var content = new ScrollViewer
        {
            Content = groupRows,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        outer.Children.Add(content);
        content.SizeChanged += (_, e) =>
        {
            // Available width has a floor of 280 and allows up to 3 columns of about 320. At a
            // width of 1000, 982 gives 3 columns of about 317. At a width of 200, 280 gives 1
            // column of 270.
            double available = Math.Max(280, e.NewSize.Width - 18);
            int columns = Math.Clamp((int)(available / 320), 1, 3);
            foreach (var group in groups)
                group.Width = Math.Max(270, available / columns - 10);
        };
        return outer;
    }
}
