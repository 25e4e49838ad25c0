/*
 * Builds two scrollable race-control panels whose buttons each turn a click into a command string
 * and pass it to a caller-supplied asynchronous send delegate. Each panel creates one status text
 * block first and shares it with all its buttons, so it shows the outcome of the most recent
 * command. Fixed commands, commands read from a combo box at click time, and per-driver commands
 * built from the selected incident or car all pass through an optional Yes/No confirmation and
 * then through Execute. Execute disables the clicked button while awaiting send and writes the
 * returned text, or the exception message, into the status. Layout helpers place buttons and
 * controls in equal-width grid columns.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Calnevo.Localization;

namespace DalraTor;

/// <summary>Endnutzerbefehle als fertige, überschaubare Schaltflächen.</summary>
internal static class RaceCommandWidgets
{
    /// <summary>
    /// The send delegate returns a success flag plus a message. Every button in this panel shares
    /// it and the single status block, so a result from one section overwrites the result shown
    /// from another.
    /// </summary>
    public static UIElement CreateSafetyCar(System.Func<string, Task<(bool ok, string text)>> send)
    {
        TextBlock status = StatusText("Bereit · iRacing-Adminrechte erforderlich");
        StackPanel root = Root("SESSION & SAFETY CAR", "Echte iRacing-Admin- und Race-Control-Befehle", status);

        root.Children.Add(CommandButton("FULL COURSE YELLOW AUSLÖSEN", "!yellow", send, status, red: true, confirm: true));
        root.Children.Add(Label("SAFETY-CAR-RUNDEN"));
        root.Children.Add(ButtonRow(
            CommandButton("− 1 RUNDE", "!pacelaps -1", send, status),
            CommandButton("+ 1 RUNDE", "!pacelaps +1", send, status)));
        root.Children.Add(CommandButton("SAFETY CAR HEREINHOLEN", "!pacelaps 0", send, status, confirm: true));

        root.Children.Add(Label("BOXENGASSE"));
        root.Children.Add(ButtonRow(
            CommandButton("BOX SCHLIESSEN", "!pitclose", send, status, confirm: true),
            CommandButton("BOX ÖFFNEN", "!pitopen", send, status, confirm: true)));

        root.Children.Add(Label("RESTART"));
        root.Children.Add(ButtonRow(
            CommandButton("SINGLE FILE", "!restart single", send, status, confirm: true),
            CommandButton("DOUBLE FILE", "!restart double", send, status, confirm: true)));

        root.Children.Add(Label("START / GRID"));
        // Offers 1 to 10 with 5 preselected. If the selection is cleared, SelectedItem is null and
        // the lambda falls back to 5, sending "!gridset 5".
        LocalComboBox gridMinutes = new() { ItemsSource = Enumerable.Range(1, 10).ToArray(), SelectedItem = 5, MinHeight = 34 };
        root.Children.Add(ControlRow(gridMinutes,
            DynamicCommandButton("GRID-TIMER SETZEN",
                () => $"!gridset {gridMinutes.SelectedItem ?? 5}", send, status, confirm: true)));
        root.Children.Add(CommandButton("STARTSEQUENZ JETZT AUSLÖSEN", "!gridstart", send, status, red: true, confirm: true));

        root.Children.Add(Label("STRECKENZUSTAND NÄCHSTE SESSION"));
        LocalComboBox trackState = new() { ItemsSource = new[] { "ÜBERNEHMEN (-1)", "0 %", "25 %", "50 %", "75 %", "100 %" }, SelectedIndex = 3, MinHeight = 34 };
        // Matched to the combo box items by index, so "50 %" at index 3 maps to 50 and the first
        // entry maps to -1.
        int[] trackStateValues = [-1, 0, 25, 50, 75, 100];
        // Clamp turns SelectedIndex -1 (nothing selected) into index 0, which sends "!trackstate
        // -1", and keeps any other index inside the array. The default index 3 sends "!trackstate
        // 50".
        root.Children.Add(ControlRow(trackState,
            DynamicCommandButton("STRECKENZUSTAND SETZEN",
                () => $"!trackstate {trackStateValues[System.Math.Clamp(trackState.SelectedIndex, 0, trackStateValues.Length - 1)]}",
                send, status, confirm: true)));

        root.Children.Add(Label("SESSION-CHAT"));
        root.Children.Add(ButtonRow(
            CommandButton("CHAT FREIGEBEN", "!chat", send, status, confirm: true),
            CommandButton("CHAT GLOBAL SPERREN", "!nchat", send, status, red: true, confirm: true)));
        root.Children.Add(CommandButton("AKTUELLE DISQUALIFIKATIONEN ANZEIGEN", "!showdqs", send, status));

        root.Children.Add(Label("SESSIONFORTSCHRITT"));
        root.Children.Add(CommandButton("ZUR NÄCHSTEN SESSION WECHSELN", "!advance", send, status, red: true, confirm: true));

        root.Children.Add(Label("RENNLEITUNG"));
        root.Children.Add(CommandButton("ALLE AUSSTEHENDEN STRAFEN LÖSCHEN", "!clearall", send, status, red: true, confirm: true));

        // The panel has many sections, so it is wrapped in a scroll viewer that shows a bar only
        // when the content is taller than the available space.
        ScrollViewer scrollViewer = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = root };
        return scrollViewer;
    }

    /// <summary>
    /// Both selectors are read on every click rather than at creation, so the target follows the
    /// current selection. selectedIncident is tried first, and selectedCar is an optional fallback
    /// that may itself be null.
    /// </summary>
    public static UIElement CreateFlags(System.Func<string, Task<(bool ok, string text)>> send,
        System.Func<IncidentItem?> selectedIncident, System.Func<RaceCarItem?>? selectedCar = null)
    {
        TextBlock status = StatusText("Ziel: Vorfall in der Meldungsliste auswählen");
        StackPanel root = Root("FAHRERBEFEHLE", "Wirkt direkt auf das ausgewählte Fahrzeug", status);
        root.Children.Add(Label("STRAFE"));
        root.Children.Add(ButtonRow(
            DriverButton("BLACK FLAG", car => "!black " + car, send, selectedIncident, selectedCar, status, confirm: true),
            DriverButton("DRIVE THROUGH", car => "!black " + car + " D", send, selectedIncident, selectedCar, status, confirm: true)));
        root.Children.Add(ButtonRow(
            DriverButton("STRAFE LÖSCHEN", car => "!clear " + car, send, selectedIncident, selectedCar, status, confirm: true),
            DriverButton("END OF LINE", car => "!eol " + car, send, selectedIncident, selectedCar, status, confirm: true)));

        root.Children.Add(Label("CAUTION"));
        root.Children.Add(ButtonRow(
            DriverButton("WAVE-BY", car => "!waveby " + car, send, selectedIncident, selectedCar, status, confirm: true),
            DriverButton("DISQUALIFIZIEREN", car => "!dq " + car, send, selectedIncident, selectedCar, status, red: true, confirm: true)));

        root.Children.Add(Label("SESSION-VERWALTUNG · NUR REKO-LEITER"));
        root.Children.Add(ButtonRow(
            DriverButton("ADMIN GEBEN", car => "!admin " + car, send, selectedIncident, selectedCar, status, confirm: true),
            DriverButton("ADMIN ENTZIEHEN", car => "!nadmin " + car, send, selectedIncident, selectedCar, status, confirm: true)));
        root.Children.Add(ButtonRow(
            DriverButton("DQ-STATUS ANZEIGEN", car => "!showdqs " + car, send, selectedIncident, selectedCar, status),
            DriverButton("VOM SERVER ENTFERNEN", car => "!remove " + car, send, selectedIncident, selectedCar, status, red: true, confirm: true)));

        // The text block is used here only to carry the explanation for the tooltip below.
        LocalTextBlock info = new()
        {
            Text = "iRacing erlaubt keine frei ausgelöste blaue, grüne oder rote Flagge. Dieses Widget zeigt deshalb ausschließlich tatsächlich unterstützte Adminbefehle.",
            Foreground = (Brush)BroadcastResources.Get("Muted"), FontSize = 10, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0)
        };
        // Replaces the subtitle tooltip that Root set, so this panel's tooltip shows the
        // explanation instead of the subtitle.
        root.ToolTip = info.Text;
        ScrollViewer scrollViewer = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = root };
        return scrollViewer;
    }

    /// <summary>
    /// Only the title and the status become children, and the subtitle appears only as a tooltip.
    /// Adding the status right after the title keeps it at the top, above every section added
    /// later.
    /// </summary>
    static StackPanel Root(string title, string subtitle, TextBlock status)
    {
        StackPanel panel = new();
        LocalTextBlock label = new() { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold };
        panel.Children.Add(label); panel.ToolTip = subtitle; panel.Children.Add(status);
        return panel;
    }

    static TextBlock StatusText(string text) => new LocalTextBlock
    {
        Text = text, Foreground = (Brush)BroadcastResources.Get("Warn"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12)
    };

    static TextBlock Label(string text) => new LocalTextBlock
    {
        Text = text, Style = (Style)BroadcastResources.Get("Label"), Margin = new Thickness(0, 8, 0, 5)
    };

    /// <summary>
    /// Each button gets an equal star-width column. Inner edges get a 4 px margin, so neighbours
    /// end up 8 px apart while the outer edges stay flush. With two buttons the margins are
    /// (0,0,4,0) and (4,0,0,0), and a single button gets none. Any margin set earlier on a button
    /// is overwritten.
    /// </summary>
    static Grid ButtonRow(params Button[] buttons)
    {
        Grid grid = new() { Margin = new Thickness(0, 0, 0, 6) };
        for (int i = 0; i < buttons.Length; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            buttons[i].Margin = new Thickness(i == 0 ? 0 : 4, 0, i == buttons.Length - 1 ? 0 : 4, 0);
            Grid.SetColumn(buttons[i], i); grid.Children.Add(buttons[i]);
        }
        return grid;
    }

    /// <summary>
    /// Uses the same column and margin scheme as ButtonRow but accepts any element, so a combo box
    /// and its button can sit side by side.
    /// </summary>
    static Grid ControlRow(params FrameworkElement[] controls)
    {
        Grid grid = new() { Margin = new Thickness(0, 0, 0, 6) };
        for (int i = 0; i < controls.Length; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            controls[i].Margin = new Thickness(i == 0 ? 0 : 4, 0, i == controls.Length - 1 ? 0 : 4, 0);
            Grid.SetColumn(controls[i], i); grid.Children.Add(controls[i]);
        }
        return grid;
    }

    /// <summary>
    /// The command text is fixed when the button is created. The dialog appears only when confirm
    /// is true, and any answer other than Yes returns without sending or touching the status.
    /// </summary>
    static Button CommandButton(string label, string command, System.Func<string, Task<(bool ok, string text)>> send, TextBlock status, bool red = false, bool confirm = false)
    {
        LocalButton button = new() { Content = ButtonLabel(label), MinHeight = 34 };
        if (red) button.Style = (Style)BroadcastResources.Get("RedButton");
        button.Click += async (_, _) =>
        {
            if (confirm && MessageBox.Show(ModuleLanguage.Text($"{label} wirklich an iRacing senden?\n\n{command}"),
                ModuleLanguage.Text("Rennleitungsbefehl bestätigen"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            await Execute(button, command, send, status);
        };
        return button;
    }

    static Button DynamicCommandButton(string label, System.Func<string> command, System.Func<string, Task<(bool ok, string text)>> send, TextBlock status, bool red = false, bool confirm = false)
    {
        LocalButton button = new() { Content = ButtonLabel(label), MinHeight = 34 };
        if (red) button.Style = (Style)BroadcastResources.Get("RedButton");
        button.Click += async (_, _) =>
        {
            // Evaluated before the dialog, so the confirmation shows exactly the string that will
            // be sent, built from the combo box selection at the moment of the click.
            string text = command();
            if (confirm && MessageBox.Show(ModuleLanguage.Text($"{label} wirklich an iRacing senden?\n\n{text}"),
                ModuleLanguage.Text("Rennleitungsbefehl bestätigen"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            await Execute(button, text, send, status);
        };
        return button;
    }

    static Button DriverButton(string label, System.Func<string, string> command,
        System.Func<string, Task<(bool ok, string text)>> send, System.Func<IncidentItem?> selectedIncident,
        System.Func<RaceCarItem?>? selectedCar, TextBlock status, bool red = false, bool confirm = false)
    {
        LocalButton button = new() { Content = ButtonLabel(label), MinHeight = 34 };
        if (red) button.Style = (Style)BroadcastResources.Get("RedButton");
        button.Click += async (_, _) =>
        {
            // The incident's car number takes precedence. The selected car is consulted only when
            // there is no incident or its CarNumber is null.
            string? raw = selectedIncident()?.CarNumber ?? selectedCar?.Invoke()?.Number;
            string drivers = raw ?? "";
            // With no usable number, nothing is sent and no dialog opens; only the status changes
            // to the warning text and colour.
            if (string.IsNullOrWhiteSpace(drivers))
            {
                status.Text = "Kein Fahrzeug gewählt. Zuerst einen Vorfall mit Fahrer auswählen.";
                status.Foreground = (Brush)BroadcastResources.Get("Warn"); return;
            }
            // Normalises the number to exactly one leading '#', so "12" and "##12" both become
            // "#12". This identity is passed to the command lambda and also shown in the dialog.
            string identity = "#" + drivers.TrimStart('#');
            string text = command(identity);
            if (confirm && MessageBox.Show(ModuleLanguage.Text($"{label} wirklich für {identity} an iRacing senden?\n\n{text}"),
                ModuleLanguage.Text("Fahrer-Befehl bestätigen"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            await Execute(button, text, send, status);
        };
        return button;
    }

    static async Task Execute(Button button, string command, System.Func<string, Task<(bool ok, string text)>> send,
        TextBlock status)
    {
        // Disabling the button stops a second click from sending the same command while the first
        // one is still awaiting. The finally block re-enables it even when send throws.
        button.IsEnabled = false;
        // The message returned by send is shown as is, and the ok flag selects the Good or Warn
        // brush.
        try { (bool ok, string text) = await send(command); status.Text = text; status.Foreground = (Brush)BroadcastResources.Get(ok ? "Good" : "Warn"); }
        catch (System.Exception exception) { status.Text = "Befehl fehlgeschlagen: " + exception.Message; status.Foreground = (Brush)BroadcastResources.Get("Warn"); }
        finally { button.IsEnabled = true; }
    }

    /// <summary>
    /// Every button uses this wrapping, centred label as its Content, so long captions break onto
    /// several lines and the button grows past its MinHeight of 34.
    /// </summary>
    static TextBlock ButtonLabel(string label) => new LocalTextBlock
    {
        Text = label, TextWrapping = TextWrapping.Wrap,
        TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center
    };
}
