/*
 * Copies the stored vision settings into the WPF controls of this view, reading widget and theme
 * values through `_visionSettings` and live overlay and chat state from `_visionEngine`.
 * `LoadControlsFromSettings` fills the global toggles and per-widget enable checkboxes, then loads
 * the Relative widget's design controls. `LoadSelectedWidgetDesignControls` is the per-kind
 * loader. It reads one widget and its theme, shows only the option panels that apply to that kind,
 * and fills their controls. Panels outside its visibility checks keep whatever state the
 * previously loaded kind left. Font names for the font combo come from `LoadFontFamilies`, which
 * installed fonts plus one extra name.
 */
using System;
using System.Linq;
using System.Media;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using BridaLor.Vision;

namespace BridaLor.Views
{
    public partial class VisionView : UserControl
    {
        /// <summary>
        /// Fills the global controls first and then the per-widget enable flags, one checkbox per
        /// widget kind. It ends by refreshing value labels, the performance hint and the navigation
        /// labels, so these read the control values set just above.
        /// </summary>
        private void LoadControlsFromSettings()
        {
            ObsEnabledCheckBox.IsChecked = _visionSettings.BrowserSourceEnabled;
            // This checkbox reflects the engine's current overlay visibility, not a stored
            // setting. When there is no engine it shows unchecked.
            VisionEnabledCheckBox.IsChecked = _visionEngine?.AreAnyOverlaysVisible ?? false;
            ProfileNameTextBox.Text = _visionSettings.ActiveProfileName;
            SnapToGridCheckBox.IsChecked = _visionSettings.SnapToGrid;
            RelativeCheckBox.IsChecked = GetWidget(VisionWidgetKind.Relative).IsEnabled;
            StandingsCheckBox.IsChecked = GetWidget(VisionWidgetKind.Standings).IsEnabled;
            TrackMapCheckBox.IsChecked = GetWidget(VisionWidgetKind.TrackMap).IsEnabled;
            FuelCheckBox.IsChecked = GetWidget(VisionWidgetKind.FuelCalculator).IsEnabled;
            DeltaBarCheckBox.IsChecked = GetWidget(VisionWidgetKind.DeltaBar).IsEnabled;
            WeatherCheckBox.IsChecked = GetWidget(VisionWidgetKind.Weather).IsEnabled;
            IncidentBarCheckBox.IsChecked = GetWidget(VisionWidgetKind.IncidentBar).IsEnabled;
            RejoinHelperCheckBox.IsChecked = GetWidget(VisionWidgetKind.RejoinHelper).IsEnabled;
            StreamChatCheckBox.IsChecked = GetWidget(VisionWidgetKind.StreamChat).IsEnabled;
            LoadDriverToggles();
            var relative = GetWidget(VisionWidgetKind.Relative);
            ShowHeaderCheckBox.IsChecked = relative.ShowHeader;
            ShowCarNumberCheckBox.IsChecked = relative.ShowCarNumber;
            ShowLicenseCheckBox.IsChecked = relative.ShowLicenseClass;
            // Relative is the widget whose design controls are shown after a full load. This call
            // also hides the generic car-number checkbox, because Relative is a table widget.
            LoadSelectedWidgetDesignControls(VisionWidgetKind.Relative);
            // Maps the enum to the combo's item order: Eco gives 0, Smooth gives 2, and every
            // other value gives 1. If the combo's items are reordered, these indices must change
            // with them.
            PerformanceModeComboBox.SelectedIndex = _visionSettings.PerformanceMode switch
            { VisionPerformanceMode.Eco => 0, VisionPerformanceMode.Smooth => 2, _ => 1 };
            UpdateValueLabels();
            UpdatePerformanceHint();
            ApplyWidgetNavigationLabels();
        }

        /// <summary>
        /// Every widget lookup in this view goes through `_visionSettings`, so replacing that
        /// object changes which settings all later loads read.
        /// </summary>
        private VisionWidgetSettings GetWidget(VisionWidgetKind kind) => _visionSettings.GetWidget(kind);

        private void LoadFontFamilies()
        {
            // Takes the installed font family names and adds "Oxanium". The case-insensitive
            // Distinct keeps only one entry when that font is also installed. The result is sorted
            // by the default string comparer.
            var fonts = Fonts.SystemFontFamilies
                .Select(font => font.Source)
                .Append("Oxanium")
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name)
                .ToArray();
            FontFamilyComboBox.ItemsSource = fonts;
        }

        /// <summary>
        /// Loads one widget kind into the shared design editor. Several panels are shared between
        /// kinds, so each panel's visibility is set here, and values are filled only for the kinds
        /// that use them.
        /// </summary>
        private void LoadSelectedWidgetDesignControls(VisionWidgetKind kind)
        {
            LoadDriverOptions(kind);
            // Colors, opacity, font and row height come from the theme returned for this kind.
            // Column, chat, map and fuel values come from the widget settings.
            var theme = _visionSettings.GetThemeForWidget(kind);
            SelectedDesignWidgetText.Text = $"Widget: {VisionUiTranslator.Translate(GetWidget(kind).DisplayName)}";
            AccentColorTextBox.Text = theme.AccentColor;
            TextColorTextBox.Text = theme.TextColor;
            MutedTextColorTextBox.Text = theme.MutedTextColor;
            BackgroundColorTextBox.Text = theme.BackgroundColor;
            HeaderBackgroundColorTextBox.Text = theme.HeaderBackgroundColor;
            FooterBackgroundColorTextBox.Text = theme.FooterBackgroundColor;
            // Opacity and both font scales are stored as fractions, while the sliders work in
            // percent. For example, a stored 0.85 puts the slider at 85.
            OpacitySlider.Value = theme.Opacity * 100.0;
            CornerRadiusSlider.Value = theme.CornerRadius;
            FontScaleSlider.Value = theme.FontScale * 100.0;
            SecondaryFontScaleSlider.Value = theme.SecondaryFontScale * 100.0;
            RowHeightSlider.Value = theme.RowHeight;
            AnimationsCheckBox.IsChecked = theme.AnimationsEnabled;
            FontFamilyComboBox.SelectedItem = theme.FontFamily;
            // When the stored font name is not among the combo's items, no item gets selected and
            // SelectedIndex stays -1. The name is then written into the combo's text so the stored
            // font still appears.
            if (FontFamilyComboBox.SelectedIndex < 0)
            {
                FontFamilyComboBox.Text = theme.FontFamily;
            }
            var widget = GetWidget(kind);
            LoadInfoFieldControls(widget);
            // Session info options apply to four kinds: Relative, TrackMap, Standings and Weather.
            SessionInfoOptionsPanel.Visibility = kind is VisionWidgetKind.Relative or VisionWidgetKind.TrackMap or VisionWidgetKind.Standings or VisionWidgetKind.Weather
                ? Visibility.Visible
                : Visibility.Collapsed;
            TrackMapOptionsPanel.Visibility = kind == VisionWidgetKind.TrackMap
                ? Visibility.Visible
                : Visibility.Collapsed;
            StandingsLayoutOptionsPanel.Visibility = kind == VisionWidgetKind.Standings
                ? Visibility.Visible
                : Visibility.Collapsed;
            RelativeClassOptionsPanel.Visibility = kind == VisionWidgetKind.Relative
                ? Visibility.Visible
                : Visibility.Collapsed;
            TimingPrecisionOptionsPanel.Visibility = kind is VisionWidgetKind.Relative or VisionWidgetKind.Standings
                ? Visibility.Visible
                : Visibility.Collapsed;
            // Timing precision applies to both table widgets. Only Standings also has
            // per-lap-column precision and lap column width panels.
            if (kind is VisionWidgetKind.Relative or VisionWidgetKind.Standings)
            {
                SelectTaggedItem(TimingDecimalPlacesComboBox, ResolveTimingDecimals(widget, kind));
                StandingsLapPrecisionPanel.Visibility = kind == VisionWidgetKind.Standings
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                StandingsLapColumnWidthOptionsPanel.Visibility = kind == VisionWidgetKind.Standings
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                if (kind == VisionWidgetKind.Standings)
                {
                    // Each of the three lap columns has its own stored precision. Each value
                    // passes through `ResolveLapDecimals` before the matching tagged item is
                    // selected.
                    SelectTaggedItem(FastestLapDecimalPlacesComboBox, ResolveLapDecimals(widget.FastestLapDecimalPlaces));
                    SelectTaggedItem(LastLapDecimalPlacesComboBox, ResolveLapDecimals(widget.LastLapDecimalPlaces));
                    SelectTaggedItem(AverageLapDecimalPlacesComboBox, ResolveLapDecimals(widget.AverageLapDecimalPlaces));
                }
            }
            else
            {
                // Both Standings-only panels are collapsed explicitly for other kinds. Otherwise
                // they would stay visible after switching away from Standings.
                StandingsLapPrecisionPanel.Visibility = Visibility.Collapsed;
                StandingsLapColumnWidthOptionsPanel.Visibility = Visibility.Collapsed;
            }
            DriverTableOptionsPanel.Visibility = kind is VisionWidgetKind.Relative or VisionWidgetKind.Standings
                ? Visibility.Visible
                : Visibility.Collapsed;
            DeltaOptionsPanel.Visibility = kind == VisionWidgetKind.DeltaBar ? Visibility.Visible : Visibility.Collapsed;
            WeatherOptionsPanel.Visibility = kind == VisionWidgetKind.Weather ? Visibility.Visible : Visibility.Collapsed;
            FuelOptionsPanel.Visibility = kind == VisionWidgetKind.FuelCalculator ? Visibility.Visible : Visibility.Collapsed;
            StreamChatOptionsPanel.Visibility = kind == VisionWidgetKind.StreamChat ? Visibility.Visible : Visibility.Collapsed;
            if (kind == VisionWidgetKind.StreamChat)
            {
                SelectTaggedItem(ChatPlatformComboBox, widget.ChatPlatform.ToString());
                TwitchChannelTextBox.Text = widget.TwitchChannel;
                YouTubeChannelTextBox.Text = widget.YouTubeChannel;
                YouTubeVideoTextBox.Text = widget.YouTubeVideoId;
                YouTubeApiKeyTextBox.Text = widget.YouTubeApiKey;
                // The clamps keep the slider values inside 5–200 messages and 0–30 spacing. A
                // stored 300, for example, shows as 200. The stored setting itself is not changed
                // here.
                ChatMaximumMessagesSlider.Value = Math.Clamp(widget.ChatMaximumMessages, 5, 200);
                ChatMessageSpacingSlider.Value = Math.Clamp(widget.ChatMessageSpacing, 0.0, 30.0);
                ChatShowTimestampCheckBox.IsChecked = widget.ChatShowTimestamp;
                ChatShowPlatformCheckBox.IsChecked = widget.ChatShowPlatform;
                ChatShowBadgesCheckBox.IsChecked = widget.ChatShowBadges;
                ChatAuthorColorsCheckBox.IsChecked = widget.ChatUseAuthorColors;
                ChatHideCommandsCheckBox.IsChecked = widget.ChatHideCommands;
                ChatClearOnControlExitCheckBox.IsChecked = widget.ChatClearOnControlExit;
                // The status text comes from the running engine. Without an engine, a fixed
                // not-started message is shown.
                StreamChatConnectionStatusText.Text = _visionEngine?.StreamChatStatus ?? "Chat nicht gestartet";
            }
            // Column widths are shared controls for Relative and Standings. Each kind fills them
            // from its own widget settings.
            if (kind is VisionWidgetKind.Standings or VisionWidgetKind.Relative)
            {
                LoadTableColumnItems(widget, kind);
                StandingsPositionWidthSlider.Value = widget.StandingsPositionColumnWidth;
                StandingsCarWidthSlider.Value = widget.StandingsCarColumnWidth;
                StandingsDriverWidthSlider.Value = widget.StandingsDriverColumnWidth;
                TableCountryWidthSlider.Value = widget.TableCountryColumnWidth;
                TableCarLogoWidthSlider.Value = widget.TableCarLogoColumnWidth;
                // The logo size slider is clamped to 12–80. The other width sliders receive the
                // stored values unclamped.
                TableCarLogoSizeSlider.Value = Math.Clamp(widget.TableCarLogoSize, 12.0, 80.0);
                TableSafetyRatingWidthSlider.Value = widget.TableSafetyRatingColumnWidth;
                TablePenaltyWidthSlider.Value = widget.TablePenaltyColumnWidth;
                StandingsIRatingWidthSlider.Value = widget.StandingsIRatingColumnWidth;
                IRatingGainWidthSlider.Value = widget.IRatingGainColumnWidth;
                StandingsGapWidthSlider.Value = widget.StandingsGapColumnWidth;
            }
            if (kind == VisionWidgetKind.Standings)
            {
                StandingsNameSourcePanel.Visibility = Visibility.Visible;
                // The name source combo is matched by tag: "Team" when `StandingsUseTeamNames` is
                // set, otherwise "Driver".
                SelectTaggedItem(
                    StandingsNameSourceComboBox,
                    widget.StandingsUseTeamNames ? "Team" : "Driver");
                StandingsTransparentCheckBox.IsChecked = widget.StandingsTransparentBackground;
                // This checkbox is set to checked whenever Standings is loaded, whatever the
                // settings hold.
                StandingsMulticlassCheckBox.IsChecked = true;
                // The loop reads `colors[0]` through `colors[5]` for the six combos, so
                // `GetClassColors` must return at least six entries.
                var colors = GetClassColors(widget.StandingsClassColors);
                var comboBoxes = new[]
                {
                    StandingsClassColor1ComboBox,
                    StandingsClassColor2ComboBox,
                    StandingsClassColor3ComboBox,
                    StandingsClassColor4ComboBox,
                    StandingsClassColor5ComboBox,
                    StandingsClassColor6ComboBox
                };
                for (var index = 0; index < comboBoxes.Length; index++)
                {
                    SelectColorItem(comboBoxes[index], colors[index]);
                }
                StandingsFocusedLayoutCheckBox.IsChecked = widget.StandingsFocusedLayout;
                // The top count is clamped to 1–3 and the visible rows to 3–64. A stored 100 rows,
                // for example, selects 64. Cars ahead, cars behind and the average window are
                // selected as stored.
                SelectTaggedItem(StandingsTopCountComboBox, Math.Clamp(widget.StandingsTopCount, 1, 3));
                SelectTaggedItem(StandingsAheadComboBox, widget.StandingsCarsAhead);
                SelectTaggedItem(StandingsBehindComboBox, widget.StandingsCarsBehind);
                SelectTaggedItem(StandingsVisibleRowsComboBox, Math.Clamp(widget.VisibleRows, 3, 64));
                StandingsFastestWidthSlider.Value = widget.StandingsFastestColumnWidth;
                StandingsLastWidthSlider.Value = widget.StandingsLastColumnWidth;
                StandingsAverageLapWidthSlider.Value = widget.StandingsAverageLapColumnWidth;
                SelectTaggedItem(StandingsAverageLapWindowComboBox, widget.StandingsAverageLapWindow);
            }
            if (kind == VisionWidgetKind.Relative)
            {
                // Relative hides the name source panel and Standings shows it. The other kinds
                // leave this panel's visibility unchanged.
                StandingsNameSourcePanel.Visibility = Visibility.Collapsed;
                RelativeOtherClassColorCheckBox.IsChecked = widget.RelativeOtherClassColorEnabled;
                SelectColorItem(RelativeOtherClassColorComboBox, widget.RelativeOtherClassColor);
                SelectColorItem(RelativeOtherClass2ColorComboBox, widget.RelativeOtherClass2Color);
            }
            if (kind is VisionWidgetKind.Relative or VisionWidgetKind.Standings)
            {
                // For table widgets, the generic car-number checkbox is hidden, and
                // `ShowCarNumber` is shown through the table column checkbox instead. Every other
                // kind makes the generic checkbox visible again, and that checkbox holds the
                // Relative value loaded at startup.
                ShowCarNumberCheckBox.Visibility = Visibility.Collapsed;
                ShowPositionColumnCheckBox.IsChecked = widget.ShowPositionColumn;
                ShowTableCarNumberColumnCheckBox.IsChecked = widget.ShowCarNumber;
                ShowGapColumnCheckBox.IsChecked = widget.ShowGapColumn;
                ShowIRatingColumnCheckBox.IsChecked = widget.ShowIrating;
                ShowFullIRatingCheckBox.IsChecked = widget.ShowFullIRating;
                WhiteIRatingBackgroundCheckBox.IsChecked = widget.UseWhiteIRatingBackground;
                ShowIRatingGainCheckBox.IsChecked = widget.ShowIRatingGain;
                ShowFastestColumnCheckBox.IsChecked = widget.ShowFastestLapColumn;
                ShowLastColumnCheckBox.IsChecked = widget.ShowLastLapColumn;
                ShowAverageLapColumnCheckBox.IsChecked = widget.ShowAverageLapColumn;
                ShowCountryFlagCheckBox.IsChecked = widget.ShowCountryFlag;
                ShowCarModelCheckBox.IsChecked = widget.ShowCarModel;
                ShowSafetyRatingCheckBox.IsChecked = widget.ShowSafetyRating;
                ShowPenaltyStatusCheckBox.IsChecked = widget.ShowPenaltyStatus;
                // Relative and Standings share the column checkboxes, but the Standings-specific
                // column options panel is visible only for Standings.
                StandingsColumnOptionsPanel.Visibility = kind == VisionWidgetKind.Standings
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                ShowFullDriverNamesCheckBox.IsChecked = widget.ShowFullDriverNames;
                AlternatingRowsCheckBox.IsChecked = widget.AlternatingRowsEnabled;
                // The alternating row opacity is stored as a fraction and shown in percent, as
                // with the theme sliders above.
                AlternatingRowOpacitySlider.Value = widget.AlternatingRowOpacity * 100.0;
                SelectColorItem(AlternatingRowColorComboBox, widget.AlternatingRowColor);
            }
            else
            {
                ShowCarNumberCheckBox.Visibility = Visibility.Visible;
            }
            if (kind == VisionWidgetKind.DeltaBar)
            {
                DeltaTransparentCheckBox.IsChecked = widget.DeltaTransparentBackground;
                DeltaShowLapTimesCheckBox.IsChecked = widget.DeltaShowLapTimes;
                // The delta bar's positive and negative colors are read from the theme, while its
                // other options come from the widget settings.
                DeltaPositiveColorTextBox.Text = theme.PositiveColor;
                DeltaNegativeColorTextBox.Text = theme.NegativeColor;
            }
            if (kind == VisionWidgetKind.TrackMap)
            {
                MapTransparentCheckBox.IsChecked = widget.TrackMapTransparentBackground;
                MapRotationSlider.Value = widget.TrackMapRotationDegrees;
                MapPlayerSizeSlider.Value = widget.TrackMapPlayerMarkerSize;
                MapOtherSizeSlider.Value = widget.TrackMapOtherMarkerSize;
                MapTrackWidthSlider.Value = widget.TrackMapTrackWidth;
                MapShowTurnNumbersCheckBox.IsChecked = widget.TrackMapShowTurnNumbers;
                MapTurnNumberBackgroundCheckBox.IsChecked = widget.TrackMapTurnNumberBackground;
                MapTurnLabelSizeSlider.Value = widget.TrackMapTurnLabelSize;
                MapShowPitLaneCheckBox.IsChecked = widget.TrackMapShowPitLane;
                MapShowStartFinishCheckBox.IsChecked = widget.TrackMapShowStartFinish;
                SelectColorItem(MapPlayerColorComboBox, widget.TrackMapPlayerMarkerColor);
                SelectColorItem(MapOtherColorComboBox, widget.TrackMapOtherMarkerColor);
            }
            if (kind == VisionWidgetKind.FuelCalculator)
            {
                // `MetricsVerticalLayout` is the same widget property that the Weather block
                // reads. Each kind reads it from its own widget settings.
                FuelVerticalLayoutCheckBox.IsChecked = widget.MetricsVerticalLayout;
                ShowFuelLevelBarCheckBox.IsChecked = widget.ShowFuelLevelBar;
                FuelLevelBarColorTextBox.Text = widget.FuelLevelBarColor;
                FuelLevelBarHeightSlider.Value = widget.FuelLevelBarHeight;
                FuelWarningByPercentCheckBox.IsChecked = widget.FuelWarningByPercent;
                FuelWarningPercentSlider.Value = widget.FuelWarningPercent;
                FuelWarningByLapsCheckBox.IsChecked = widget.FuelWarningByLaps;
                FuelWarningLapsSlider.Value = widget.FuelWarningLaps;
                FuelWarningColorTextBox.Text = widget.FuelWarningColor;
                FuelWarningMessageTextBox.Text = widget.FuelWarningMessage;
                // Rebuilds `_fuelMetricItems` from the stored field order, visible fields and icon
                // fields, using `FuelMetricKeys` and the fuel label lookup.
                LoadMetricEditorItems(
                    _fuelMetricItems,
                    widget.FuelFieldOrder,
                    widget.FuelVisibleFields,
                    widget.FuelIconFields,
                    FuelMetricKeys,
                    GetFuelMetricLabel);
            }
            if (kind == VisionWidgetKind.Weather)
            {
                WeatherVerticalLayoutCheckBox.IsChecked = widget.MetricsVerticalLayout;
                // The visible weather fields come through `GetWeatherVisibleFields(widget)` rather
                // than a raw property, unlike the fuel block.
                LoadMetricEditorItems(
                    _weatherMetricItems,
                    widget.WeatherFieldOrder,
                    GetWeatherVisibleFields(widget),
                    widget.WeatherIconFields,
                    WeatherMetricKeys,
                    GetWeatherMetricLabel);
                WeatherWindArrowCheckBox.IsChecked = widget.WeatherShowWindDirectionArrow;
            }
            // Refreshes the value labels after the sliders above were set. A full load through
            // `LoadControlsFromSettings` calls this again at its end.
            UpdateValueLabels();
        }
    }
}
