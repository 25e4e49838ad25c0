/*
 * Regroups the settings controls declared in XAML into titled cards, builds option controls for
 * driver widgets in code, keeps a driver-widget preview in step with them, and saves changes after
 * a short delay. Edits travel from control events through setter lambdas into the widget's
 * settings object; SaveDriverOption then refreshes the preview and restarts a 140 ms
 * DispatcherTimer, whose tick reads the controls back into settings, saves them and refreshes the
 * engine. The shared _isLoading flag blocks that path while controls are being filled in code. The
 * constructor's order matters: the XAML tree must exist before it is regrouped, and _isLoading is
 * cleared only after settings have been loaded into the controls.
 */
using BridaLor.Services;
using BridaLor.Settings;
using BridaLor.Vision;
using BridaLor.Vision.Driver;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace BridaLor.Views;

public partial class VisionView : UserControl
{
    /// <summary>
    /// Pushes the selected widget's theme, options and a sample snapshot into the preview control,
    /// then styles the card around it; it does nothing if the preview is not created yet or the
    /// selection is not a driver widget.
    /// </summary>
    private void UpdateDriverPreview()
    {
        if (_driverPreview == null || !DriverWidgetCatalog.IsDriverWidget(_selectedWidgetKind))
        {
            return;
        }
        var theme = _visionSettings.GetThemeForWidget(_selectedWidgetKind);
        var options = GetWidget(_selectedWidgetKind);
        _driverPreview.Kind = _selectedWidgetKind;
        _driverPreview.Theme = theme;
        _driverPreview.Options = options;
        // The sample time moves with the clock, so each call shows fresh data; for example, 3.5 s
        // after the clock started, Create receives 103.5.
        var snapshot = DriverWidgetExamples.Create(100 + _driverPreviewClock.Elapsed.TotalSeconds);
        if (_selectedWidgetKind == VisionWidgetKind.TrafficAlert)
        {
            // The `with` expressions copy the snapshot and its frame, changing only
            // PlayerOnPitRoad to false; every other sample value stays as Create returned it.
            snapshot = snapshot with { Frame = snapshot.Frame with { PlayerOnPitRoad = false } };
        }
        _driverPreview.Snapshot = snapshot;
        DriverWidgetPreviewCard.CornerRadius = new CornerRadius(theme.CornerRadius);
        var background = (Color)ColorConverter.ConvertFromString(theme.BackgroundColor);
        // Opacity scales the parsed alpha; for example, A = 255 with Opacity 0.5 gives 127.5,
        // which the clamp keeps in range and the byte cast truncates to 127.
        background.A = (byte)Math.Clamp(background.A * theme.Opacity, 0, 255);
        DriverWidgetPreviewCard.Background = new SolidColorBrush(background);
        DriverWidgetPreviewCard.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(theme.MutedTextColor));
        DriverWidgetPreviewCard.BorderThickness = new Thickness(options.ShowBorder ? theme.BorderThickness : 0);
        _driverPreview.InvalidateVisual();
        foreach (var item in _driverCards)
        {
            // The selected widget's card gets a red border and every other card is reset to dark
            // grey, so at most one card is highlighted.
            item.Value.BorderBrush = item.Key == _selectedWidgetKind ? Brushes.Red : new SolidColorBrush(Color.FromRgb(54, 54, 54));
        }
    }

    /// <summary>
    /// Skipped while loading, so filling controls in code does not schedule a save. Stop followed
    /// by Start restarts the 140 ms interval, so a burst of edits produces only one tick.
    /// </summary>
    private void SaveDriverOption()
    {
        if (_isLoading)
        {
            return;
        }
        UpdateDriverPreview();
        _liveApplyTimer.Stop();
        _liveApplyTimer.Start();
    }

    /// <summary>
    /// Rebuilds the option panel for the given kind from scratch. Clearing first drops the controls
    /// of the previous widget, whose lambdas write to that widget's settings object.
    /// </summary>
    private void LoadDriverOptions(VisionWidgetKind kind)
    {
        if (DriverWidgetOptions == null)
        {
            return;
        }
        DriverWidgetOptions.Children.Clear();
        // For a non-driver kind the panel is cleared, hidden and left empty.
        DriverWidgetOptions.Visibility = DriverWidgetCatalog.IsDriverWidget(kind) ? Visibility.Visible : Visibility.Collapsed;
        if (!DriverWidgetCatalog.IsDriverWidget(kind))
        {
            return;
        }
        // Every setter lambda below captures this object and writes straight into it; the tick
        // later persists it.
        var widget = GetWidget(kind);
        if (kind is VisionWidgetKind.DriverDashboard or VisionWidgetKind.DriverInputs or VisionWidgetKind.TrafficAlert)
        {
            DriverCheck(DriverL("Nur bei Bedarf anzeigen", "Show only when needed"), widget.DriverAutoHide, value => widget.DriverAutoHide = value);
        }
        if (kind == VisionWidgetKind.DriverInputs)
        {
            DriverChoice(DriverL("Zeitachse", "Time window"), new[] { 5, 10, 20, 30 }, widget.InputHistorySeconds, value => widget.InputHistorySeconds = value, " s");
            DriverCheck(DriverL("Input-Balken", "Input bars"), widget.InputShowBars, value => widget.InputShowBars = value);
            DriverCheck(DriverL("Kupplung anzeigen", "Show clutch"), widget.InputShowClutch, value => widget.InputShowClutch = value);
        }
        if (kind == VisionWidgetKind.TrafficAlert)
        {
            // The stored value is cast to int so it can match an entry; a stored 2.5 becomes 2 and
            // selects "2 s". A value not in the list falls back to the first entry.
            DriverChoice(
                DriverL("Warnabstand (geschätzt)", "Warning gap (estimated)"),
                new[] { 2, 3, 5, 8, 10, 15, 20, 30 },
                (int)widget.TrafficWarningSeconds,
                value => widget.TrafficWarningSeconds = value,
                " s");
            DriverCheck(
                DriverL("Nur schnellere Fahrzeugklassen", "Faster car classes only"),
                widget.TrafficFasterClassesOnly,
                value => widget.TrafficFasterClassesOnly = value);
        }
        if (kind == VisionWidgetKind.DriverDashboard)
        {
            // Each tuple is (stored key, German label, English label); only the key is written to
            // DashboardFields.
            var fields = new[] { ("Gear", "Gang", "Gear"), ("Speed", "Geschwindigkeit", "Speed"), ("RPM", "Drehzahl", "RPM"), ("BB", "Bremsbalance", "Brake bias"), ("TC", "Traktionskontrolle", "Traction control"), ("ABS", "ABS", "ABS"), ("Fuel", "Sprit", "Fuel") };
            foreach (var (key, de, en) in fields)
            {
                // A null field list counts as empty when deciding the initial check state.
                DriverCheck(DriverL(de, en), (widget.DashboardFields ?? []).Contains(key), value =>
                {
                    // Checking appends the key and unchecking removes every copy of it; a new
                    // array is built either way.
                    widget.DashboardFields = value ? widget.DashboardFields.Append(key).ToArray() : widget.DashboardFields.Where(x => x != key).ToArray();
                });
            }
        }
        if (kind == VisionWidgetKind.PaceChart)
        {
            DriverChoice(DriverL("Durchschnitt über", "Average over"), [3, 5, 10], widget.PaceLapWindow, value => widget.PaceLapWindow = value, DriverL(" Runden", " laps"));
        }
        if (kind == VisionWidgetKind.LapHistory)
        {
            DriverCheck(DriverL("Boxen- und ungültige Runden anzeigen", "Include pit / invalid laps"), widget.LapHistoryIncludeInvalid, value => widget.LapHistoryIncludeInvalid = value);
            var open = new Button { Content = DriverL("Gespeicherte Runden öffnen", "Open saved laps"), Style = (Style)FindResource("VisionSecondaryButtonStyle"), Margin = new Thickness(0, 8, 0, 0) };
            // This button only opens the lap history window and changes no settings.
            open.Click += (_, _) => Services.OverlayWindowManager.Get().OpenLapHistory();
            DriverWidgetOptions.Children.Add(open);
        }
        if (kind == VisionWidgetKind.DeltaTrace)
        {
            var combo = new ComboBox { Style = (Style)FindResource("VisionComboBoxStyle"), Margin = new Thickness(0, 5, 0, 8) };
            combo.Items.Add(new ComboBoxItem { Content = DriverL("Beste eigene Runde", "Best recorded lap"), Tag = "Best" });
            combo.Items.Add(new ComboBoxItem { Content = DriverL("Letzte gültige eigene Runde", "Last valid recorded lap"), Tag = "Last" });
            // Only "Last" selects the second entry; any other stored value, null included, shows
            // "Best".
            combo.SelectedIndex = widget.DeltaReference == "Last" ? 1 : 0;
            // The handler is attached after the initial selection is set, so building the combo
            // does not trigger a save.
            combo.SelectionChanged += (_, _) =>
            {
                widget.DeltaReference = ((ComboBoxItem)combo.SelectedItem).Tag!.ToString()!;
                SaveDriverOption();
            };
            DriverWidgetOptions.Children.Add(combo);
        }
    }

    /// <summary>
    /// The initial state is set before the handlers are attached, so creating the box raises no
    /// Checked or Unchecked event.
    /// </summary>
    private void DriverCheck(string label, bool value, Action<bool> set)
    {
        var check = new CheckBox { Content = label, IsChecked = value, Foreground = Brushes.White, Margin = new Thickness(0, 4, 0, 5) };
        check.Checked += (_, _) => { set(true); SaveDriverOption(); };
        check.Unchecked += (_, _) => { set(false); SaveDriverOption(); };
        DriverWidgetOptions.Children.Add(check);
    }

    /// <summary>
    /// Adds a caption and a combo whose item Tags hold the int values; the chosen Tag is passed to
    /// the setter, then the change is saved.
    /// </summary>
    private void DriverChoice(string label, int[] values, int current, Action<int> set, string suffix)
    {
        DriverWidgetOptions.Children.Add(new TextBlock { Text = label, Foreground = Brushes.Silver, FontSize = 11, Margin = new Thickness(0, 4, 0, 4) });
        var combo = new ComboBox { Style = (Style)FindResource("VisionComboBoxStyle"), Margin = new Thickness(0, 0, 0, 8) };
        foreach (var value in values)
        {
            combo.Items.Add(new ComboBoxItem { Content = value + suffix, Tag = value });
        }
        // IndexOf returns -1 when the current value is not offered, and Max turns that into the
        // first item.
        combo.SelectedIndex = Math.Max(0, Array.IndexOf(values, current));
        combo.SelectionChanged += (_, _) => { set((int)((ComboBoxItem)combo.SelectedItem).Tag!); SaveDriverOption(); };
        DriverWidgetOptions.Children.Add(combo);
    }

    /// <summary>
    /// Moves the XAML children of WidgetSettingsRoot into cards by position, so it depends on their
    /// order: 0 stays on top, 1 plus 2–25 as caption/value pairs go into the basic groups, 26 is
    /// the apply control, 28–31 form the presentation row, and 32 onward are sections matched in
    /// order to the ten titles. A child whose index is not used here is not added back.
    /// </summary>
    private void InitializeGroupedSettings()
    {
        var content = WidgetSettingsRoot.Children.Cast<UIElement>().ToArray();
        WidgetSettingsRoot.Children.Clear();
        WidgetSettingsRoot.Children.Add(content[0]);
        WidgetSettingsRoot.Children.Add(_settingsCards);
        _seriesLabelCaption = new TextBlock { Foreground = Brushes.Silver };
        _seriesLabelBox = new TextBox { Style = (Style)FindResource("VisionTextBoxStyle"), MaxLength = 100, Margin = new Thickness(0, 5, 0, 12) };
        // Edits apply only while Standings is selected and not loading; the text goes to the
        // Standings widget and uses the same delayed save as SaveDriverOption.
        _seriesLabelBox.TextChanged += (_, _) =>
        {
            if (_isLoading || _selectedWidgetKind != VisionWidgetKind.Standings)
            {
                return;
            }
            GetWidget(VisionWidgetKind.Standings).SeriesLabel = _seriesLabelBox.Text;
            ApplyPreview();
            _liveApplyTimer.Stop();
            _liveApplyTimer.Start();
        };
        _seriesLabelField = Field(_seriesLabelCaption, _seriesLabelBox);

        var presentation = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        foreach (var item in content.Skip(28).Take(4).Cast<FrameworkElement>())
        {
            item.Margin = new Thickness(0, 4, 24, 6);
            presentation.Children.Add(item);
        }

        AddSettingsGroup("Inhalt & Anzeige", "Content & display", [content[1], _seriesLabelField, presentation]);
        AddSettingsGroup("Farben", "Colors", [Field(content[2], content[3]), Field(content[4], content[5]), Field(content[6], content[7]), Field(content[8], content[9]), Field(content[10], content[11]), Field(content[12], content[13])]);
        AddSettingsGroup("Schrift", "Typography", [Field(content[14], content[15]), Field(content[16], content[17]), Field(content[22], content[23])]);
        AddSettingsGroup("Form & Transparenz", "Shape & opacity", [Field(content[18], content[19]), Field(content[20], content[21]), Field(content[24], content[25])]);

        var advancedDe = new[] { "Session-Informationen", "Tabellenspalten", "Delta", "Streckenkarte", "Zeitangaben", "Klassen & Abstände", "Standing-Aufteilung", "Spritrechner", "Wetter", "Stream-Chat" };
        var advancedEn = new[] { "Session information", "Table columns", "Delta", "Track map", "Timing precision", "Classes & gaps", "Standings layout", "Fuel calculator", "Weather", "Stream chat" };
        // More than ten children after index 32 would run past the title arrays.
        for (var i = 32; i < content.Length; i++)
        {
            if (content[i] is StackPanel section)
            {
                var separator = section.Children.OfType<Separator>().FirstOrDefault();
                if (separator != null)
                {
                    separator.Visibility = Visibility.Collapsed;
                }
                var oldHeading = section.Children.OfType<TextBlock>().FirstOrDefault();
                // A heading is hidden only when it is all capitals, since the card title now names
                // the section; mixed-case headings stay.
                if (oldHeading != null && oldHeading.Text == oldHeading.Text.ToUpperInvariant())
                {
                    oldHeading.Visibility = Visibility.Collapsed;
                }
            }
            var card = AddSettingsGroup(advancedDe[i - 32], advancedEn[i - 32], [content[i]]);
            // The card's visibility follows its section's, so hiding a section in code also hides
            // its card.
            card.SetBinding(VisibilityProperty, new System.Windows.Data.Binding("Visibility") { Source = content[i] });
        }
        // The apply control is placed below all the cards instead of inside a group.
        if (content[26] is FrameworkElement apply)
        {
            apply.HorizontalAlignment = HorizontalAlignment.Left;
            apply.Margin = new Thickness(0, 10, 0, 8);
            WidgetSettingsRoot.Children.Add(apply);
        }
        // Group titles are set again each time the view loads.
        Loaded += (_, _) => TranslateSettingsGroups();
    }

    private static StackPanel Field(UIElement label, UIElement value) => new()
    {
        Margin = new Thickness(0, 4, 0, 10),
        Children = { label, value }
    };

    /// <summary>
    /// Builds a titled card, records the title with both language texts so it can be translated
    /// again later, appends the card to _settingsCards and returns it so callers can bind it.
    /// </summary>
    private Border AddSettingsGroup(string de, string en, UIElement[] children)
    {
        var panel = new StackPanel();
        var title = new TextBlock { Text = DriverL(de, en), FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
        panel.Children.Add(title);
        foreach (var child in children)
        {
            panel.Children.Add(child);
        }
        var card = new Border
        {
            Child = panel,
            Padding = new Thickness(14),
            CornerRadius = new CornerRadius(0),
            VerticalAlignment = VerticalAlignment.Top,
            SnapsToDevicePixels = true,
            Background = new SolidColorBrush(Color.FromRgb(30, 30, 30)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(52, 52, 52)),
            BorderThickness = new Thickness(1)
        };
        _settingsGroups.Add((title, de, en));
        _settingsCards.Children.Add(card);
        return card;
    }

    /// <summary>
    /// Assumes InitializeGroupedSettings has run, because it uses the series caption and box
    /// without null checks.
    /// </summary>
    private void TranslateSettingsGroups()
    {
        foreach (var group in _settingsGroups)
        {
            group.Item1.Text = DriverL(group.Item2, group.Item3);
        }
        _seriesLabelCaption!.Text = DriverL("Serie / Veranstaltung (optional)", "Series / event (optional)");
        _seriesLabelBox!.ToolTip = DriverL("Zum Beispiel IMSA oder GT3 Europe. Der SDK liefert keinen verlässlichen Seriennamen.", "For example IMSA or GT3 Europe. The SDK does not provide a reliable series name.");
    }

    /// <summary>
    /// Matches the grouped controls to the selected widget. _isLoading is raised around the Text
    /// assignment so TextChanged neither writes back nor schedules a save, then restored to its
    /// earlier value rather than forced to false.
    /// </summary>
    private void UpdateGroupedWidgetSettings()
    {
        if (_seriesLabelBox == null)
        {
            return;
        }
        var wasLoading = _isLoading;
        _isLoading = true;
        _seriesLabelField!.Visibility = _selectedWidgetKind == VisionWidgetKind.Standings ? Visibility.Visible : Visibility.Collapsed;
        // The car-number and license boxes appear for Standings and RaceSummary, while the series
        // field appears only for Standings.
        var isStandings = _selectedWidgetKind is VisionWidgetKind.Standings or VisionWidgetKind.RaceSummary;
        ShowCarNumberCheckBox.Visibility = isStandings ? Visibility.Visible : Visibility.Collapsed;
        ShowLicenseCheckBox.Visibility = isStandings ? Visibility.Visible : Visibility.Collapsed;
        var label = GetWidget(VisionWidgetKind.Standings).SeriesLabel ?? "";
        if (_seriesLabelBox.Text != label)
        {
            _seriesLabelBox.Text = label;
        }
        _isLoading = wasLoading;
        StandingsPreviewSeriesText.Text = label;
        StandingsPreviewSeriesText.Visibility = string.IsNullOrWhiteSpace(label) ? Visibility.Collapsed : Visibility.Visible;
        // The preview header is 58 high without a series label and 76 with one.
        StandingsPreviewHeader.Height = string.IsNullOrWhiteSpace(label) ? 58 : 76;
    }

    public VisionView() : this(null, null)
    {
    }

    /// <summary>
    /// A null settingsService leaves _settingsService as it was; with a null engine the view still
    /// edits and saves settings but skips every engine call.
    /// </summary>
    public VisionView(VisionEngine? visionEngine, SettingsService? settingsService = null)
    {
        if (settingsService != null)
        {
            _settingsService = settingsService;
        }
        _visionEngine = visionEngine;
        InitializeComponent();
        InitializeDriverWidgets();
        InitializeGroupedSettings();
        // Ahead and behind offer 0–64 and visible rows 3–64, each Tag holding the number as a
        // string.
        foreach (var combo in new[] { StandingsAheadComboBox, StandingsBehindComboBox, StandingsVisibleRowsComboBox })
        {
            combo.Items.Clear();
            var first = combo == StandingsVisibleRowsComboBox ? 3 : 0;
            for (var i = first; i <= 64; i++)
            {
                combo.Items.Add(new ComboBoxItem { Content = i.ToString(), Tag = i.ToString() });
            }
        }
        Loaded += VisionView_Loaded;
        LocalizationService.LanguageChanged += LocalizationService_LanguageChanged;
        HeaderInfoItemsControl.ItemsSource = _headerInfoItems;
        FooterInfoItemsControl.ItemsSource = _footerInfoItems;
        FuelMetricItemsControl.ItemsSource = _fuelMetricItems;
        WeatherMetricItemsControl.ItemsSource = _weatherMetricItems;
        TableColumnOrderItemsControl.ItemsSource = _tableColumnItems;
        _liveApplyTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(140) };
        _liveApplyTimer.Tick += (_, _) =>
        {
            // The timer stops itself, so each burst of edits saves only once.
            _liveApplyTimer.Stop();
            if (_isLoading)
            {
                return;
            }
            ReadControlsIntoSettings();
            // Overlay placements are captured into the settings before saving, so the saved file
            // includes current positions.
            _visionEngine?.CaptureOverlayPlacements(_visionSettings);
            _settingsService.Save(_applicationSettings);
            if (_visionEngine != null)
            {
                // Overlays are restarted after the refresh only if any were visible before it, so
                // a settings change does not open overlays that were hidden.
                var wasVisible = _visionEngine.AreAnyOverlaysVisible;
                _visionEngine.RefreshSettings();
                if (wasVisible)
                {
                    _visionEngine.StartEnabledOverlays();
                }
            }
        };
        LoadFontFamilies();
        LoadSettings();
        LoadControlsFromSettings();
        // Cleared only now, so control events raised by LoadControlsFromSettings do not write
        // settings or schedule saves.
        _isLoading = false;
        SelectPreviewWidget(VisionWidgetKind.Relative);
        if (_visionEngine != null)
        {
            _visionEngine.StateChanged += VisionEngine_StateChanged;
            _visionEngine.StreamChatStatusChanged += VisionEngine_StreamChatStatusChanged;
        }
        Unloaded += VisionView_Unloaded;
        UpdateOverlayButtons();
    }

    /// <summary>
    /// Loads the settings and attaches a Vision section, creating one if it is missing, so later
    /// saves write the same object. If either temperature widget was enabled, Weather is enabled;
    /// both temperature widgets are then always disabled. For example, AirTemperature on turns
    /// Weather on and AirTemperature off, while with both off Weather keeps its value.
    /// </summary>
    private void LoadSettings()
    {
        _applicationSettings = _settingsService.Load();
        _visionSettings = _applicationSettings.Vision ?? new VisionSettings();
        _applicationSettings.Vision = _visionSettings;

        var temperature = GetWidget(VisionWidgetKind.TrackTemperature);
        var air = GetWidget(VisionWidgetKind.AirTemperature);
        if (temperature.IsEnabled || air.IsEnabled)
        {
            GetWidget(VisionWidgetKind.Weather).IsEnabled = true;
        }
        temperature.IsEnabled = false;
        air.IsEnabled = false;
    }
}
