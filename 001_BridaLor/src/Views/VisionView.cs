/*
 * The code behind a settings view copies the state of its controls into the vision settings object
 * and pushes each change to the running overlays and to a preview. Every event handler does
 * nothing while the `_isLoading` flag is set. Otherwise it either writes one value directly or
 * calls ReadControlsIntoSettings to rebuild the settings of the widget currently selected in the
 * preview, and then it calls ApplyPreview. Turning the whole feature or a single widget on or off
 * also goes through ApplyOverlaySelectionLive, which captures overlay placements, saves, refreshes
 * the engine and starts or stops overlays. A YouTube API key can be validated asynchronously, and
 * settings are saved only when the key passes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using BridaLor.Services;
using BridaLor.Vision;
using BridaLor.Vision.Chat;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfDragDropEffects = System.Windows.DragDropEffects;

namespace BridaLor.Views;

public partial class VisionView : UserControl
{
    /// <summary>
    /// Rebuilds settings from the controls. The general values (enabled flag, profile name,
    /// snap-to-grid, performance mode) are always written. The widget fields are written only for
    /// the kind returned by GetSelectedPreviewKind, and each kind-specific block runs only for its
    /// own kind, so controls that belong to other kinds are ignored and the stored values of other
    /// widgets stay untouched.
    /// </summary>
    private void ReadControlsIntoSettings()
    {
        VisionSettings visionSettings = _visionSettings;
        // IsChecked is a nullable bool, so comparing with true turns an unchecked or indeterminate
        // box into false; the same pattern is used throughout.
        visionSettings.IsEnabled = VisionEnabledCheckBox.IsChecked == true;
        string? text = ProfileNameTextBox.Text.Trim();
        // A blank or whitespace-only name falls back to "Standard", so "   " is stored as
        // "Standard" and " Race " is stored as "Race".
        _visionSettings.ActiveProfileName = (string.IsNullOrWhiteSpace(text) ? "Standard" : text);
        VisionSettings visionSettings2 = _visionSettings;
        visionSettings2.SnapToGrid = SnapToGridCheckBox.IsChecked == true;
        VisionWidgetSettings visionWidgetSettings = GetWidget(GetSelectedPreviewKind());
        // The theme for this widget kind supplies the fallback colour handed to NormalizeColorText
        // for each colour text box below.
        VisionThemeSettings themeForWidget = _visionSettings.GetThemeForWidget(visionWidgetSettings.Kind);
        visionWidgetSettings.AnimationsEnabled = AnimationsCheckBox.IsChecked == true;
        visionWidgetSettings.AccentColor = NormalizeColorText(AccentColorTextBox.Text, themeForWidget.AccentColor);
        visionWidgetSettings.TextColor = NormalizeColorText(TextColorTextBox.Text, themeForWidget.TextColor);
        visionWidgetSettings.MutedTextColor = NormalizeColorText(MutedTextColorTextBox.Text, themeForWidget.MutedTextColor);
        visionWidgetSettings.BackgroundColor = NormalizeColorText(BackgroundColorTextBox.Text, themeForWidget.BackgroundColor);
        visionWidgetSettings.HeaderBackgroundColor = NormalizeColorText(HeaderBackgroundColorTextBox.Text, themeForWidget.HeaderBackgroundColor);
        visionWidgetSettings.FooterBackgroundColor = NormalizeColorText(FooterBackgroundColorTextBox.Text, themeForWidget.FooterBackgroundColor);
        // These sliders show percentages, so dividing by 100 stores a fraction: a slider value of
        // 85 becomes 0.85.
        visionWidgetSettings.StyleOpacity = OpacitySlider.Value / 100.0;
        visionWidgetSettings.CornerRadius = CornerRadiusSlider.Value;
        visionWidgetSettings.FontScale = FontScaleSlider.Value / 100.0;
        visionWidgetSettings.SecondaryFontScale = SecondaryFontScaleSlider.Value / 100.0;
        visionWidgetSettings.RowHeight = RowHeightSlider.Value;
        // The font family changes only when the selected item is a string; with no selection, the
        // font stored earlier is kept.
        if (FontFamilyComboBox.SelectedItem is string fontFamily) visionWidgetSettings.FontFamily = fontFamily;
        visionWidgetSettings.ShowHeader = ShowHeaderCheckBox.IsChecked == true;
        // Standings and Relative take the car-number flag from the table-column checkbox, and
        // every other kind takes it from the general checkbox; both end up in the same
        // ShowCarNumber property.
        visionWidgetSettings.ShowCarNumber = ((visionWidgetSettings.Kind == VisionWidgetKind.Standings || visionWidgetSettings.Kind == VisionWidgetKind.Relative) ? ShowTableCarNumberColumnCheckBox.IsChecked == true : ShowCarNumberCheckBox.IsChecked == true);
        visionWidgetSettings.ShowLicenseClass = ShowLicenseCheckBox.IsChecked == true;
        visionWidgetSettings.HeaderInfoFields = ReadInfoFields(header: true);
        visionWidgetSettings.FooterInfoFields = ReadInfoFields(header: false);
        visionWidgetSettings.HeaderInfoIconFields = ReadIconInfoFields(header: true);
        visionWidgetSettings.FooterInfoIconFields = ReadIconInfoFields(header: false);
        // The order of the header and footer info editor lists is serialized as shown, so
        // reordering items in the UI changes the order that is stored.
        visionWidgetSettings.HeaderInfoOrder = SerializeInfoOrder(_headerInfoItems);
        visionWidgetSettings.FooterInfoOrder = SerializeInfoOrder(_footerInfoItems);
        // These column widths and the column order are shared by Standings and Relative, so both
        // kinds read the same sliders.
        if (visionWidgetSettings.Kind == VisionWidgetKind.Standings || visionWidgetSettings.Kind == VisionWidgetKind.Relative)
        {
            visionWidgetSettings.StandingsPositionColumnWidth = StandingsPositionWidthSlider.Value;
            visionWidgetSettings.StandingsCarColumnWidth = StandingsCarWidthSlider.Value;
            visionWidgetSettings.StandingsDriverColumnWidth = StandingsDriverWidthSlider.Value;
            visionWidgetSettings.TableCountryColumnWidth = TableCountryWidthSlider.Value;
            visionWidgetSettings.TableCarLogoColumnWidth = TableCarLogoWidthSlider.Value;
            visionWidgetSettings.TableCarLogoSize = TableCarLogoSizeSlider.Value;
            visionWidgetSettings.TableColumnOrder = SerializeMetricKeys(_tableColumnItems);
            visionWidgetSettings.TableSafetyRatingColumnWidth = TableSafetyRatingWidthSlider.Value;
            visionWidgetSettings.TablePenaltyColumnWidth = TablePenaltyWidthSlider.Value;
            visionWidgetSettings.StandingsIRatingColumnWidth = StandingsIRatingWidthSlider.Value;
            visionWidgetSettings.IRatingGainColumnWidth = IRatingGainWidthSlider.Value;
            visionWidgetSettings.StandingsGapColumnWidth = StandingsGapWidthSlider.Value;
        }
        if (visionWidgetSettings.Kind == VisionWidgetKind.Standings)
        {
            visionWidgetSettings.StandingsUseTeamNames = string.Equals((StandingsNameSourceComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString(), "Team", StringComparison.OrdinalIgnoreCase);
            visionWidgetSettings.StandingsTransparentBackground = StandingsTransparentCheckBox.IsChecked == true;
            // Multiclass is forced on for Standings every time, whatever the controls show.
            visionWidgetSettings.StandingsMulticlassEnabled = true;
            ComboBox[] source2 = new ComboBox[6] { StandingsClassColor1ComboBox, StandingsClassColor2ComboBox, StandingsClassColor3ComboBox, StandingsClassColor4ComboBox, StandingsClassColor5ComboBox, StandingsClassColor6ComboBox };
            // The six class-colour boxes are joined with commas in order. The lambda's index, 0 to
            // 5, picks the matching entry of DefaultClassColors as each box's fallback, so the
            // third box falls back to the third default.
            visionWidgetSettings.StandingsClassColors = string.Join(",", source2.Select((ComboBox comboBox, int index) => GetSelectedColor(comboBox, DefaultClassColors[index])));
            visionWidgetSettings.StandingsFocusedLayout = StandingsFocusedLayoutCheckBox.IsChecked == true;
            // The top count is clamped to 1–3, with 3 passed as the default: a tag of 5 is stored
            // as 3 and a tag of 0 as 1. The ahead, behind and visible-row counts below are not
            // clamped here.
            visionWidgetSettings.StandingsTopCount = Math.Clamp(ReadTaggedInt(StandingsTopCountComboBox, 3), 1, 3);
            visionWidgetSettings.StandingsCarsAhead = ReadTaggedInt(StandingsAheadComboBox, 5);
            visionWidgetSettings.StandingsCarsBehind = ReadTaggedInt(StandingsBehindComboBox, 5);
            visionWidgetSettings.VisibleRows = ReadTaggedInt(StandingsVisibleRowsComboBox, 20);
            visionWidgetSettings.StandingsFastestColumnWidth = StandingsFastestWidthSlider.Value;
            visionWidgetSettings.StandingsLastColumnWidth = StandingsLastWidthSlider.Value;
            visionWidgetSettings.StandingsAverageLapColumnWidth = StandingsAverageLapWidthSlider.Value;
            visionWidgetSettings.StandingsAverageLapWindow = ReadTaggedInt(StandingsAverageLapWindowComboBox, 3);
        }
        if (visionWidgetSettings.Kind == VisionWidgetKind.Relative)
        {
            visionWidgetSettings.RelativeOtherClassColorEnabled = RelativeOtherClassColorCheckBox.IsChecked == true;
            // These literal colours are passed as the fallback when the combo box yields no
            // colour.
            visionWidgetSettings.RelativeOtherClassColor = GetSelectedColor(RelativeOtherClassColorComboBox, "#FF1E88FF");
            visionWidgetSettings.RelativeOtherClass2Color = GetSelectedColor(RelativeOtherClass2ColorComboBox, "#FFFFC400");
        }
        if (visionWidgetSettings.Kind == VisionWidgetKind.Standings || visionWidgetSettings.Kind == VisionWidgetKind.Relative)
        {
            // The default for timing decimals is 1 for Relative and 3 for Standings, and any value
            // read is clamped to 0–3; the lap-column decimals further down use the same range.
            visionWidgetSettings.TimingDecimalPlaces = Math.Clamp(ReadTaggedInt(TimingDecimalPlacesComboBox, (visionWidgetSettings.Kind == VisionWidgetKind.Relative) ? 1 : 3), 0, 3);
            if (visionWidgetSettings.Kind == VisionWidgetKind.Standings)
            {
                visionWidgetSettings.FastestLapDecimalPlaces = Math.Clamp(ReadTaggedInt(FastestLapDecimalPlacesComboBox, 3), 0, 3);
                visionWidgetSettings.LastLapDecimalPlaces = Math.Clamp(ReadTaggedInt(LastLapDecimalPlacesComboBox, 3), 0, 3);
                visionWidgetSettings.AverageLapDecimalPlaces = Math.Clamp(ReadTaggedInt(AverageLapDecimalPlacesComboBox, 3), 0, 3);
            }
            visionWidgetSettings.ShowPositionColumn = ShowPositionColumnCheckBox.IsChecked == true;
            visionWidgetSettings.ShowGapColumn = ShowGapColumnCheckBox.IsChecked == true;
            visionWidgetSettings.ShowIrating = ShowIRatingColumnCheckBox.IsChecked == true;
            visionWidgetSettings.ShowFullIRating = ShowFullIRatingCheckBox.IsChecked == true;
            visionWidgetSettings.UseWhiteIRatingBackground = WhiteIRatingBackgroundCheckBox.IsChecked == true;
            visionWidgetSettings.ShowIRatingGain = ShowIRatingGainCheckBox.IsChecked == true;
            if (visionWidgetSettings.Kind == VisionWidgetKind.Standings)
            {
                visionWidgetSettings.ShowFastestLapColumn = ShowFastestColumnCheckBox.IsChecked == true;
                visionWidgetSettings.ShowLastLapColumn = ShowLastColumnCheckBox.IsChecked == true;
                visionWidgetSettings.ShowAverageLapColumn = ShowAverageLapColumnCheckBox.IsChecked == true;
            }
            visionWidgetSettings.ShowFullDriverNames = ShowFullDriverNamesCheckBox.IsChecked == true;
            visionWidgetSettings.ShowCountryFlag = ShowCountryFlagCheckBox.IsChecked == true;
            visionWidgetSettings.ShowCarModel = ShowCarModelCheckBox.IsChecked == true;
            visionWidgetSettings.ShowSafetyRating = ShowSafetyRatingCheckBox.IsChecked == true;
            visionWidgetSettings.ShowPenaltyStatus = ShowPenaltyStatusCheckBox.IsChecked == true;
            visionWidgetSettings.AlternatingRowsEnabled = AlternatingRowsCheckBox.IsChecked == true;
            visionWidgetSettings.AlternatingRowOpacity = AlternatingRowOpacitySlider.Value / 100.0;
            // The row colour is overwritten only when a ComboBoxItem is selected; a selected item
            // without a Tag stores opaque white.
            if (AlternatingRowColorComboBox.SelectedItem is ComboBoxItem alternatingRowColorItem)
            {
                visionWidgetSettings.AlternatingRowColor = alternatingRowColorItem.Tag?.ToString() ?? "#FFFFFFFF";
            }
        }
        if (visionWidgetSettings.Kind == VisionWidgetKind.DeltaBar)
        {
            visionWidgetSettings.DeltaTransparentBackground = DeltaTransparentCheckBox.IsChecked == true;
            visionWidgetSettings.DeltaShowLapTimes = DeltaShowLapTimesCheckBox.IsChecked == true;
            // The delta bar's positive and negative colours fall back to the theme colours, like
            // the shared colours above.
            visionWidgetSettings.PositiveColor = NormalizeColorText(DeltaPositiveColorTextBox.Text, themeForWidget.PositiveColor);
            visionWidgetSettings.NegativeColor = NormalizeColorText(DeltaNegativeColorTextBox.Text, themeForWidget.NegativeColor);
        }
        if (visionWidgetSettings.Kind == VisionWidgetKind.TrackMap)
        {
            visionWidgetSettings.TrackMapTransparentBackground = MapTransparentCheckBox.IsChecked == true;
            visionWidgetSettings.TrackMapRotationDegrees = MapRotationSlider.Value;
            visionWidgetSettings.TrackMapPlayerMarkerSize = MapPlayerSizeSlider.Value;
            visionWidgetSettings.TrackMapOtherMarkerSize = MapOtherSizeSlider.Value;
            visionWidgetSettings.TrackMapTrackWidth = MapTrackWidthSlider.Value;
            visionWidgetSettings.TrackMapShowTurnNumbers = MapShowTurnNumbersCheckBox.IsChecked == true;
            visionWidgetSettings.TrackMapTurnNumberBackground = MapTurnNumberBackgroundCheckBox.IsChecked == true;
            visionWidgetSettings.TrackMapTurnLabelSize = MapTurnLabelSizeSlider.Value;
            visionWidgetSettings.TrackMapShowPitLane = MapShowPitLaneCheckBox.IsChecked == true;
            visionWidgetSettings.TrackMapShowStartFinish = MapShowStartFinishCheckBox.IsChecked == true;
            // Each marker colour changes only when a ComboBoxItem is selected, and a missing Tag
            // falls back to the given literal colour.
            if (MapPlayerColorComboBox.SelectedItem is ComboBoxItem playerColorItem)
            {
                visionWidgetSettings.TrackMapPlayerMarkerColor = playerColorItem.Tag?.ToString() ?? "#FFFF3D2E";
            }
            if (MapOtherColorComboBox.SelectedItem is ComboBoxItem otherColorItem)
            {
                visionWidgetSettings.TrackMapOtherMarkerColor = otherColorItem.Tag?.ToString() ?? "#FF20262E";
            }
        }
        if (visionWidgetSettings.Kind == VisionWidgetKind.FuelCalculator)
        {
            visionWidgetSettings.MetricsVerticalLayout = FuelVerticalLayoutCheckBox.IsChecked == true;
            // All three strings come from the same editor list: the order holds every item, the
            // visible fields only the enabled ones, and the icon fields only those with UseIcon.
            // Because of this, the subsets keep the same relative order as the full list.
            visionWidgetSettings.FuelFieldOrder = SerializeMetricKeys(_fuelMetricItems);
            visionWidgetSettings.FuelVisibleFields = SerializeMetricKeys(_fuelMetricItems.Where((VisionMetricEditorItem item) => item.IsEnabled));
            visionWidgetSettings.FuelIconFields = SerializeMetricKeys(_fuelMetricItems.Where((VisionMetricEditorItem item) => item.UseIcon));
            visionWidgetSettings.ShowFuelLevelBar = ShowFuelLevelBarCheckBox.IsChecked == true;
            // The level-bar and warning colours use literal fallbacks instead of theme colours.
            visionWidgetSettings.FuelLevelBarColor = NormalizeColorText(FuelLevelBarColorTextBox.Text, "#FFFF3D2E");
            visionWidgetSettings.FuelLevelBarHeight = FuelLevelBarHeightSlider.Value;
            visionWidgetSettings.FuelWarningByPercent = FuelWarningByPercentCheckBox.IsChecked == true;
            visionWidgetSettings.FuelWarningPercent = FuelWarningPercentSlider.Value;
            visionWidgetSettings.FuelWarningByLaps = FuelWarningByLapsCheckBox.IsChecked == true;
            visionWidgetSettings.FuelWarningLaps = FuelWarningLapsSlider.Value;
            visionWidgetSettings.FuelWarningColor = NormalizeColorText(FuelWarningColorTextBox.Text, "#FFFFC857");
            // A blank warning message becomes "LOW FUEL"; any other text is stored trimmed.
            visionWidgetSettings.FuelWarningMessage = (string.IsNullOrWhiteSpace(FuelWarningMessageTextBox.Text) ? "LOW FUEL" : FuelWarningMessageTextBox.Text.Trim());
        }
        if (visionWidgetSettings.Kind == VisionWidgetKind.Weather)
        {
            // MetricsVerticalLayout is a single property, written here for Weather and above for
            // the fuel calculator, depending on which kind is selected.
            visionWidgetSettings.MetricsVerticalLayout = WeatherVerticalLayoutCheckBox.IsChecked == true;
            visionWidgetSettings.WeatherFieldOrder = SerializeMetricKeys(_weatherMetricItems);
            visionWidgetSettings.WeatherIconFields = SerializeMetricKeys(_weatherMetricItems.Where((VisionMetricEditorItem item) => item.UseIcon));
            // Weather visibility is stored as one boolean per metric, looked up by key in the
            // editor list, instead of as a serialized field list. The wind arrow comes from its
            // own checkbox instead of from the list.
            visionWidgetSettings.WeatherShowPrecipitation = IsMetricEnabled(_weatherMetricItems, "Precipitation");
            visionWidgetSettings.WeatherShowTrackWetness = IsMetricEnabled(_weatherMetricItems, "TrackWetness");
            visionWidgetSettings.WeatherShowHumidity = IsMetricEnabled(_weatherMetricItems, "Humidity");
            visionWidgetSettings.WeatherShowWindSpeed = IsMetricEnabled(_weatherMetricItems, "WindSpeed");
            visionWidgetSettings.WeatherShowWindDirection = IsMetricEnabled(_weatherMetricItems, "WindDirection");
            visionWidgetSettings.WeatherShowWindDirectionArrow = WeatherWindArrowCheckBox.IsChecked == true;
            visionWidgetSettings.WeatherShowSkyCondition = IsMetricEnabled(_weatherMetricItems, "SkyCondition");
            visionWidgetSettings.WeatherShowTrackTemperature = IsMetricEnabled(_weatherMetricItems, "TrackTemperature");
            visionWidgetSettings.WeatherShowAirTemperature = IsMetricEnabled(_weatherMetricItems, "AirTemperature");
        }
        if (visionWidgetSettings.Kind == VisionWidgetKind.StreamChat)
        {
            // The platform changes only when the selected item's Tag parses as a
            // StreamChatPlatform; otherwise the stored platform is kept.
            if (ChatPlatformComboBox.SelectedItem is ComboBoxItem platformItem && Enum.TryParse<StreamChatPlatform>(platformItem.Tag?.ToString(), out var platform))
            {
                visionWidgetSettings.ChatPlatform = platform;
            }
            visionWidgetSettings.TwitchChannel = TwitchChannelTextBox.Text.Trim();
            visionWidgetSettings.YouTubeChannel = YouTubeChannelTextBox.Text.Trim();
            visionWidgetSettings.YouTubeVideoId = YouTubeVideoTextBox.Text.Trim();
            visionWidgetSettings.YouTubeApiKey = YouTubeApiKeyTextBox.Text.Trim();
            // The slider is a double, so it is rounded to a whole message count: 49.6 becomes 50,
            // and with Math.Round's default to-even rule 48.5 becomes 48.
            visionWidgetSettings.ChatMaximumMessages = (int)Math.Round(ChatMaximumMessagesSlider.Value);
            visionWidgetSettings.ChatMessageSpacing = ChatMessageSpacingSlider.Value;
            visionWidgetSettings.ChatShowTimestamp = ChatShowTimestampCheckBox.IsChecked == true;
            visionWidgetSettings.ChatShowPlatform = ChatShowPlatformCheckBox.IsChecked == true;
            visionWidgetSettings.ChatShowBadges = ChatShowBadgesCheckBox.IsChecked == true;
            visionWidgetSettings.ChatUseAuthorColors = ChatAuthorColorsCheckBox.IsChecked == true;
            visionWidgetSettings.ChatHideCommands = ChatHideCommandsCheckBox.IsChecked == true;
            visionWidgetSettings.ChatClearOnControlExit = ChatClearOnControlExitCheckBox.IsChecked == true;
        }
        // The performance mode is applied whatever widget is selected, and only when the Tag
        // parses as a VisionPerformanceMode.
        if (PerformanceModeComboBox.SelectedItem is ComboBoxItem modeItem && Enum.TryParse<VisionPerformanceMode>(modeItem.Tag?.ToString(), out var mode))
        {
            _visionSettings.PerformanceMode = mode;
        }
    }

    /// <summary>
    /// Writes only the enabled flag instead of calling ReadControlsIntoSettings, then applies the
    /// overlay change live and refreshes the preview.
    /// </summary>
    private void VisionEnabled_Changed(object sender, RoutedEventArgs e)
    {
        if (!_isLoading)
        {
            _visionSettings.IsEnabled = VisionEnabledCheckBox.IsChecked == true;
            ApplyOverlaySelectionLive();
            ApplyPreview();
        }
    }

    private void WidgetToggle_Changed(object sender, RoutedEventArgs e)
    {
        // The toggle's Tag names the widget kind. A Tag that does not parse is ignored, and a
        // parsed Tag sets only that widget's IsEnabled.
        if (!_isLoading && sender is ToggleButton toggleButton && Enum.TryParse<VisionWidgetKind>(toggleButton.Tag?.ToString(), out var result))
        {
            GetWidget(result).IsEnabled = toggleButton.IsChecked == true;
            ApplyOverlaySelectionLive();
            ApplyPreview();
        }
    }

    /// <summary>
    /// Returns early when there is no engine. In that case the in-memory change stays but nothing
    /// is saved and the overlay buttons are not updated.
    /// </summary>
    private void ApplyOverlaySelectionLive()
    {
        if (_visionEngine == null)
        {
            return;
        }

        // Placements are captured into the settings before the save, so the saved file includes
        // them; the engine is refreshed before overlays are started or stopped, so they run with
        // the new settings.
        _visionEngine.CaptureOverlayPlacements(_visionSettings);
        _settingsService.Save(_applicationSettings);
        _visionEngine.RefreshSettings();

        if (_visionSettings.IsEnabled)
        {
            _visionEngine.StartEnabledOverlays();
        }
        else
        {
            _visionEngine.StopAllOverlays();
        }

        UpdateOverlayButtons();
    }

    /// <summary>
    /// Like the general handler, but it also updates the performance hint before the preview.
    /// </summary>
    private void PerformanceMode_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_isLoading)
        {
            ReadControlsIntoSettings();
            UpdatePerformanceHint();
            ApplyPreview();
        }
    }

    /// <summary>
    /// The handlers from here to the stream chat slider all do the same thing; they differ only in
    /// the event signatures they can be wired to.
    /// </summary>
    private void GeneralSetting_Changed(object sender, RoutedEventArgs e)
    {
        if (!_isLoading)
        {
            ReadControlsIntoSettings();
            ApplyPreview();
        }
    }

    private void StreamChatOption_Changed(object sender, RoutedEventArgs e)
    {
        if (!_isLoading)
        {
            ReadControlsIntoSettings();
            ApplyPreview();
        }
    }

    private void StreamChatText_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (!_isLoading)
        {
            ReadControlsIntoSettings();
            ApplyPreview();
        }
    }

    private void StreamChatSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_isLoading)
        {
            ReadControlsIntoSettings();
            ApplyPreview();
        }
    }

    private void OpenYouTubeHelpLink_Click(object sender, RoutedEventArgs e)
    {
        // The URL comes from the button's Tag; a sender that is not a Button, or a Tag that is not
        // a string, does nothing.
        if (sender is not Button button || button.Tag is not string url)
        {
            return;
        }

        try
        {
            // With UseShellExecute set, the URL is handed to the system's default handler instead
            // of being started as an executable.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // A failure is shown in the status text instead of being thrown; the message is
            // English when the current language is "en" and German otherwise.
            YouTubeApiStatusText.Text = (LocalizationService.CurrentLanguage == "en"
                ? "Could not open link: "
                : "Link konnte nicht geöffnet werden: ") + ex.Message;
        }
    }

    private async void YouTubeApiKeyTestButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isLoading)
        {
            return;
        }

        // The button is disabled while validation runs, which blocks overlapping tests; the
        // finally block turns it back on even when validation throws.
        YouTubeApiKeyTestButton.IsEnabled = false;
        YouTubeApiStatusText.Text = VisionUiTranslator.Translate("API-Key wird geprüft …");

        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which is needed because the lines
            // after it set properties on controls. The key is sent as typed, untrimmed.
            YouTubeApiValidationResult result = await StreamChatClient.ValidateYouTubeApiKeyAsync(YouTubeApiKeyTextBox.Text).ConfigureAwait(true);
            YouTubeApiStatusText.Text = result.Message;
            // The status text is green for a valid key and red for an invalid one, next to the
            // message returned by the validator.
            YouTubeApiStatusText.Foreground = new SolidColorBrush(result.IsValid
                ? System.Windows.Media.Color.FromRgb(78, 214, 156)
                : System.Windows.Media.Color.FromRgb(255, 92, 104));

            // Only a valid key causes a save. All controls are read again first, so the save
            // writes every pending control value along with the trimmed key.
            if (result.IsValid)
            {
                ReadControlsIntoSettings();
                _settingsService.Save(_applicationSettings);
            }
        }
        finally
        {
            YouTubeApiKeyTestButton.IsEnabled = true;
        }
    }

    private void TwitchChatDemoButton_Click(object sender, RoutedEventArgs e)
    {
        // Both demo buttons pass a platform name to the same helper, "Twitch" here and "YouTube"
        // below.
        AddStreamChatDemoMessage("Twitch");
    }

    private void YouTubeChatDemoButton_Click(object sender, RoutedEventArgs e)
    {
        AddStreamChatDemoMessage("YouTube");
    }
}
