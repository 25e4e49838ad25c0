/*
 * Builds a code-only WPF window for one numbered work surface. It is a tab control whose incident
 * tab lists the shared incidents through a filtered view and sends every review action to
 * callbacks from the owner. The other tabs come from the shared widget factories. Each action
 * button works on the grid's selected incident, shows errors in the status line and then refreshes
 * the details. The chosen tab and the category filters live in the surface's layout state, and a
 * tab change calls save.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Calnevo.Localization;

namespace DalraTor;

/// <summary>
/// One of up to three additional race-control work surfaces on another monitor: the incident desk
/// (filtered by the surface's own categories) with the review, decision and penalty flow through
/// the workspace's callbacks, and the same command, replay, driver, message, automation and report
/// widgets as the main view. The last chosen tab is kept in the surface's layout.
/// </summary>
public sealed class RaceWorkspaceWindow : LocalWindow
{
    /// <summary>
    /// Shared with the owner; this window only reads it, through a filtered view.
    /// </summary>
    private readonly ObservableCollection<IncidentItem> _incidents;
    private readonly RaceWorkspaceLayoutState _layout;
    private readonly Func<string> _operatorName;
    /// <summary>
    /// Single selection, since every action works on one selected incident.
    /// </summary>
    private readonly DataGrid _grid = new() { IsReadOnly = true, AutoGenerateColumns = false, SelectionMode = DataGridSelectionMode.Single };
    private readonly LocalTextBlock _details = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
    private readonly LocalTextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    /// <summary>
    /// One text serves as the note, the decision reason and the penalty text for the buttons below.
    /// </summary>
    private readonly TextBox _note = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 54, MaxLength = 2000 };
    /// <summary>
    /// Starts on the first decision in the list.
    /// </summary>
    private readonly LocalComboBox _decision = new() { ItemsSource = DecisionConsensusPolicy.Decisions, SelectedIndex = 0 };
    private readonly LocalComboBox _assignee = new();
    /// <summary>
    /// Starts on the second review status in the list.
    /// </summary>
    private readonly LocalComboBox _reviewStatus = new() { ItemsSource = IncidentAssignmentPolicy.ReviewStatuses, SelectedIndex = 1 };

    public int WorkspaceNumber { get; }

    /// <summary>
    /// The window keeps no incident state of its own besides the grid selection; each callback runs
    /// on the UI thread when its control is used.
    /// </summary>
    public RaceWorkspaceWindow(
        ObservableCollection<IncidentItem> incidents,
        ObservableCollection<TimingRow> timing,
        Func<RaceControlSnapshot?> snapshot,
        ObservableCollection<StewardOption> stewards,
        Func<IncidentItem, Task> openReplay,
        Func<IncidentItem, Task> claim,
        Func<IncidentItem, Task> release,
        Func<IncidentItem, string, Task<bool>> addNote,
        Func<IncidentItem, Task> addSelectedParticipant,
        Func<IncidentItem, string, string, Task> assign,
        Func<IncidentItem, string, string, Task> saveDecision,
        Func<IncidentItem, string, string, Task> finalizeDecision,
        Func<IncidentItem, string, Task> applyPenalty,
        Func<IncidentItem, Task> confirmPenalty,
        Func<IncidentItem, Task> releasePenaltyDispatch,
        Func<IncidentItem, string?, Task<(bool Sent, string Message)>> sendPrivateMessage,
        Func<string, Task<(bool Success, string Message)>> sendCommand,
        Func<ReplayControlCommand, Task<(bool Success, string Message)>> sendReplay,
        Func<IncidentItem, RaceCarItem?, CameraItem?, double, string, Task<(bool Saved, string Message)>> saveReplayEvidence,
        Func<RaceCarItem, string, Task> saveDriverNote,
        Func<string> readinessReport,
        Func<IRacingDiagnosticSnapshot> diagnostics,
        Action save,
        Func<string> operatorName,
        RaceControlWorkspaceContext context,
        RaceAutomationService automation,
        IRacingRaceControlService iracing,
        WorkspaceState state,
        RaceWorkspaceLayoutState layout,
        int number)
    {
        _incidents = incidents;
        _layout = layout;
        _operatorName = operatorName;
        WorkspaceNumber = number;
        Title = ModuleLanguage.Text("Arbeitsfläche") + " " + number;
        Width = 1280;
        Height = 800;
        Resources.MergedDictionaries.Add(BroadcastResources.Create());
        _assignee.ItemsSource = stewards;
        // Preselects the first steward in the shared list.
        _assignee.SelectedIndex = 0;

        var tabs = new TabControl();
        tabs.Items.Add(new TabItem { Header = "MELDUNGEN", Content = BuildIncidentDesk(openReplay, claim, release, addNote, addSelectedParticipant, assign,
            saveDecision, finalizeDecision, applyPenalty, confirmPenalty, releasePenaltyDispatch, sendPrivateMessage) });
        tabs.Items.Add(new TabItem { Header = "ZEITNAHME", Content = new DataGrid { ItemsSource = timing, IsReadOnly = true } });
        // The flag widgets read the grid selection and the context's selected car when a flag is
        // sent, not when the tab is built.
        tabs.Items.Add(new TabItem { Header = "FLAGGEN", Content = Scroll(RaceCommandWidgets.CreateFlags(sendCommand, () => _grid.SelectedItem as IncidentItem, () => context.SelectedCar)) });
        tabs.Items.Add(new TabItem { Header = "SAFETY CAR", Content = Scroll(RaceCommandWidgets.CreateSafetyCar(sendCommand)) });
        tabs.Items.Add(new TabItem { Header = "NACHRICHTEN", Content = RaceAdvancedWidgets.CreateMessages(context, sendCommand, automation) });
        tabs.Items.Add(new TabItem { Header = "REPLAY", Content = RaceAdvancedWidgets.CreateReplay(context, iracing, sendReplay, saveReplayEvidence, state) });
        tabs.Items.Add(new TabItem { Header = "FAHRER", Content = RaceAdvancedWidgets.CreateDriverCenter(context, sendReplay, saveDriverNote) });
        tabs.Items.Add(new TabItem { Header = "AUTOMATIK", Content = RaceAdvancedWidgets.CreateAutomation(state, automation) });
        tabs.Items.Add(new TabItem { Header = "SESSION", Content = RaceAdvancedWidgets.CreateSessionAndReports(context, automation, state, diagnostics, readinessReport, save, operatorName) });
        // The open tab is remembered as the one visible widget of this surface's layout.
        var shown = layout.Widgets.FirstOrDefault(pair => pair.Value.Visible).Key;
        // A header that isn't found gives -1 from FindIndex, which Max turns into the first tab.
        tabs.SelectedIndex = Math.Max(0, tabs.Items.Cast<TabItem>().ToList().FindIndex(tab => tab.Header as string == shown));
        tabs.SelectionChanged += (_, e) =>
        {
            // SelectionChanged bubbles up from selectors inside the tabs, such as the grid or the
            // combo boxes, so only the tab control's own change is stored.
            if (e.OriginalSource != tabs || tabs.SelectedItem is not TabItem { Header: string header }) return;
            // Clearing first leaves exactly one visible entry, which the restore above relies on.
            layout.Widgets.Clear();
            layout.Widgets[header] = new WidgetLayoutState { Visible = true };
            save();
        };
        Content = tabs;
    }

    private UIElement BuildIncidentDesk(
        Func<IncidentItem, Task> openReplay, Func<IncidentItem, Task> claim, Func<IncidentItem, Task> release,
        Func<IncidentItem, string, Task<bool>> addNote, Func<IncidentItem, Task> addSelectedParticipant,
        Func<IncidentItem, string, string, Task> assign, Func<IncidentItem, string, string, Task> saveDecision,
        Func<IncidentItem, string, string, Task> finalizeDecision, Func<IncidentItem, string, Task> applyPenalty,
        Func<IncidentItem, Task> confirmPenalty, Func<IncidentItem, Task> releasePenaltyDispatch,
        Func<IncidentItem, string?, Task<(bool Sent, string Message)>> sendPrivateMessage)
    {
        var view = new CollectionViewSource { Source = _incidents }.View;
        // Only the categories this surface has enabled are listed.
        view.Filter = item => item is IncidentItem incident && _layout.IncidentFilters.IsEnabled(IncidentClassifier.Classify(incident.Type));
        _grid.ItemsSource = view;
        // Columns bind by property name, so a renamed IncidentItem property leaves its column
        // blank without any compile error.
        foreach (var (header, path) in new[] { ("ID", "Id"), ("ZEIT", "DisplayTime"), ("TYP", "Type"), ("FAHRZEUGE", "Cars"), ("STATUS", "Status"), ("ZUGEWIESEN", "AssignedTo") })
            _grid.Columns.Add(new LocalTextColumn { Header = header, Binding = new Binding(path) });
        // A cleared selection leaves the last details on screen.
        _grid.SelectionChanged += (_, _) => { if (_grid.SelectedItem is IncidentItem item) RefreshIncidentDetails(item); };

        var filters = new WrapPanel();
        foreach (var category in Enum.GetValues<IncidentCategory>())
        {
            var box = new LocalCheckBox { Content = category.ToString(), IsChecked = _layout.IncidentFilters.IsEnabled(category), Margin = new Thickness(0, 0, 10, 4) };
            // Writes the choice into the layout state and re-runs the filter at once.
            box.Click += (_, _) => { _layout.IncidentFilters.SetEnabled(category, box.IsChecked == true); view.Refresh(); };
            filters.Children.Add(box);
        }

        var panel = new StackPanel { Margin = new Thickness(10, 0, 0, 0) };
        panel.Children.Add(_details);
        var actions = new WrapPanel();
        void Add(string text, Func<IncidentItem, Task> action) => actions.Children.Add(Button(text, action));
        Add("ÜBERNEHMEN", claim);
        Add("FREIGEBEN", release);
        Add("REPLAY", openReplay);
        Add("FAHRER HINZUFÜGEN", addSelectedParticipant);
        panel.Children.Add(actions);
        panel.Children.Add(Caption("ZUWEISEN"));
        panel.Children.Add(_assignee);
        panel.Children.Add(_reviewStatus);
        // An empty name or status is passed on when nothing is selected; the callback decides what
        // that means.
        panel.Children.Add(Button("ZUWEISEN", item => assign(item, (_assignee.SelectedItem as StewardOption)?.Name ?? "", _reviewStatus.SelectedItem as string ?? "")));
        panel.Children.Add(Caption("NOTIZ / BEGRÜNDUNG"));
        panel.Children.Add(_note);
        // The box is cleared only when the callback reports success, so a refused note stays for
        // editing.
        panel.Children.Add(Button("NOTIZ SPEICHERN", async item => { if (await addNote(item, _note.Text)) _note.Clear(); }));
        panel.Children.Add(Caption("ENTSCHEIDUNG"));
        panel.Children.Add(_decision);
        var decisions = new WrapPanel();
        // Decision and penalty buttons take the note text as their reason and leave the box
        // unchanged.
        decisions.Children.Add(Button("VORSCHLAG SPEICHERN", item => saveDecision(item, _decision.SelectedItem as string ?? "", _note.Text)));
        decisions.Children.Add(Button("FINALISIEREN", item => finalizeDecision(item, _decision.SelectedItem as string ?? "", _note.Text)));
        decisions.Children.Add(Button("STRAFE SENDEN", item => applyPenalty(item, _note.Text)));
        decisions.Children.Add(Button("STRAFE BESTÄTIGEN", confirmPenalty));
        decisions.Children.Add(Button("VERSAND FREIGEBEN", releasePenaltyDispatch));
        // Passes null as the second argument, and the status line shows the returned message
        // whether or not it was sent.
        decisions.Children.Add(Button("FAHRER BENACHRICHTIGEN", async item =>
        {
            var (_, message) = await sendPrivateMessage(item, null);
            _status.Text = message;
        }));
        panel.Children.Add(decisions);
        panel.Children.Add(_status);

        var layout = new Grid();
        layout.ColumnDefinitions.Add(new ColumnDefinition());
        // The right column is fixed at 380 device-independent pixels; the grid column takes the
        // rest.
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(380) });
        var left = new DockPanel();
        DockPanel.SetDock(filters, Dock.Top);
        left.Children.Add(filters);
        // Added last, the grid fills the space the docked filters leave.
        left.Children.Add(_grid);
        layout.Children.Add(left);
        var right = Scroll(panel);
        Grid.SetColumn(right, 1);
        layout.Children.Add(right);
        return layout;
    }

    /// <summary>Shows the incident's current state when it is the one selected here.</summary>
    public void RefreshIncidentDetails(IncidentItem item)
    {
        // Callers may pass any incident after a change; the details redraw only when it is the one
        // selected here.
        if (!ReferenceEquals(_grid.SelectedItem, item)) return;
        _details.Text = $"{item.Id} · {item.Type}\n{item.Description}\n{ModuleLanguage.Text("Status")}: {item.Status} · {item.AssignedTo}" +
            (item.FinalDecision is null ? "" : $"\n{ModuleLanguage.Text("Entscheidung")}: {item.Decision}");
    }

    private Button Button(string text, Func<IncidentItem, Task> action)
    {
        var button = new LocalButton { Content = text, Margin = new Thickness(0, 4, 6, 0) };
        button.Click += async (_, _) =>
        {
            // Every action needs a selected incident; without one, only the status line changes.
            if (_grid.SelectedItem is not IncidentItem item)
            {
                _status.Text = "Zuerst einen Vorfall auswählen.";
                return;
            }
            // Disabled while the action runs, so a second click cannot start the same action
            // twice.
            button.IsEnabled = false;
            try
            {
                await action(item);
                // Redraws only after success; an exception skips this and shows its message
                // instead.
                RefreshIncidentDetails(item);
            }
            catch (Exception ex) { _status.Text = ex.Message; }
            finally { button.IsEnabled = true; }
        };
        return button;
    }

    /// <summary>
    /// A section heading in the broadcast Label style.
    /// </summary>
    private static LocalTextBlock Caption(string text) => new() { Text = text, Style = (Style)BroadcastResources.Get("Label") };

    /// <summary>
    /// Scrolls vertically only when the content is taller than the space.
    /// </summary>
    private static ScrollViewer Scroll(UIElement content) => new() { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
}
