/*
 * Builds the live preview in the widget editor from each widget's settings, filling the preview
 * cards with fixed sample values so layout, fields, icons, colours and fonts can be judged without
 * a running session. Selection runs through SelectPreviewWidget, whether from a card click or the
 * public SelectWidget: it shows the one matching card, loads the editor controls, then calls
 * UpdateSelectedWidgetCard and ApplyPreview. Enabled state is mirrored across the selected-widget
 * toggle, the per-kind checkboxes and the driver-widget toggles. The shared _isLoading flag is
 * raised around programmatic control updates so that change handlers such as
 * SelectedWidgetEnabledToggle_Changed skip saving. Theme colours are parsed with fallbacks, and
 * their alpha is scaled by an opacity factor before the brushes are built.
 */
using BridaLor.Services;
using BridaLor.Vision;
using BridaLor.Vision.Driver;
using BridaLor.Vision.Overlay;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace BridaLor.Views;

public partial class VisionView
{
    /// <summary>
    /// Walks up the visual tree from the hit element, checking the element itself first, and
    /// reports whether it is or lies inside one of the four track-map markers. The walk stops at
    /// TrackMapPreviewCard or when there is no further parent, so the card itself and anything
    /// outside the markers give false.
    /// </summary>
    private bool IsInsideTrackMapMarker(DependencyObject element)
    {
        for (var current = element;
             current is not null && !ReferenceEquals(current, TrackMapPreviewCard);
             current = VisualTreeHelper.GetParent(current))
        {
            if (ReferenceEquals(current, TrackMapPreviewPlayerMarker)
                || ReferenceEquals(current, TrackMapPreviewOtherMarker1)
                || ReferenceEquals(current, TrackMapPreviewOtherMarker2)
                || ReferenceEquals(current, TrackMapPreviewOtherMarker3))
            {
                return true;
            }
        }

        return false;
    }
    /// <summary>
    /// Fills the header and footer info lines of the relative, standings, fuel and weather
    /// previews. A footer whose text is empty or whitespace is collapsed. The fuel footer has a
    /// non-empty sample fallback, so it stays visible even when no footer field is chosen.
    /// </summary>
    private void ApplyPreviewInfoFields()
    {
        var relative = GetWidget(VisionWidgetKind.Relative);
        RelativePreviewConnectionText.Text = FormatPreviewInfo(relative.HeaderInfoFields, relative.HeaderInfoIconFields, relative.HeaderInfoOrder, "GT3 · Race · Lap 18");
        var relativeFooter = FormatPreviewInfo(relative.FooterInfoFields, relative.FooterInfoIconFields, relative.FooterInfoOrder, string.Empty);
        RelativePreviewFooterText.Text = relativeFooter;
        RelativePreviewFooter.Visibility = string.IsNullOrWhiteSpace(relativeFooter) ? Visibility.Collapsed : Visibility.Visible;

        var standings = GetWidget(VisionWidgetKind.Standings);
        var connection = FormatPreviewInfo(standings.HeaderInfoFields, standings.HeaderInfoIconFields, standings.HeaderInfoOrder, "iRacing · Live");
        if (standings.StandingsFocusedLayout)
        {
            // The focused-layout summary comes from three settings, e.g. top count 3 with 2 cars
            // ahead and 1 behind appends " · Fokus T3 2/1".
            connection += $" · Fokus T{standings.StandingsTopCount} {standings.StandingsCarsAhead}/{standings.StandingsCarsBehind}";
        }
        if (standings.StandingsMulticlassEnabled)
        {
            connection += " · Multiclass";
        }
        StandingsPreviewConnectionText.Text = connection;
        var footer = FormatPreviewInfo(standings.FooterInfoFields, standings.FooterInfoIconFields, standings.FooterInfoOrder, string.Empty);
        StandingsPreviewFooterText.Text = footer;
        StandingsPreviewFooter.Visibility = string.IsNullOrWhiteSpace(footer) ? Visibility.Collapsed : Visibility.Visible;

        var fuel = GetWidget(VisionWidgetKind.FuelCalculator);
        FuelPreviewConnectionText.Text = FormatPreviewInfo(fuel.HeaderInfoFields, fuel.HeaderInfoIconFields, fuel.HeaderInfoOrder, "iRacing · Live");
        var fuelFooter = FormatPreviewInfo(fuel.FooterInfoFields, fuel.FooterInfoIconFields, fuel.FooterInfoOrder, "2 laps · last 2.80 L · reserve 1.0 lap");
        FuelPreviewFooterText.Text = fuelFooter;
        FuelPreviewFooter.Visibility = string.IsNullOrWhiteSpace(fuelFooter) ? Visibility.Collapsed : Visibility.Visible;

        var weather = GetWidget(VisionWidgetKind.Weather);
        WeatherPreviewConnectionText.Text = FormatPreviewInfo(weather.HeaderInfoFields, weather.HeaderInfoIconFields, weather.HeaderInfoOrder, "iRacing · Live");
        var weatherFooter = FormatPreviewInfo(weather.FooterInfoFields, weather.FooterInfoIconFields, weather.FooterInfoOrder, string.Empty);
        WeatherPreviewFooterText.Text = weatherFooter;
        WeatherPreviewFooter.Visibility = string.IsNullOrWhiteSpace(weatherFooter) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Joins sample snippets for each field whose flag is set in fields, taken in the sequence
    /// GetOrderedFields derives from order. If fields is null, every field is skipped and the
    /// fallback is returned. A field also set in iconFields gets a glyph instead of a word label.
    /// For example, with Clock and LapCount selected, only Clock as an icon, English language, and
    /// Clock ordered first, the result is "◷ 14:32 · Lap 18".
    /// </summary>
    private static string FormatPreviewInfo(VisionInfoFields? fields, VisionInfoFields? iconFields, string order, string fallback)
    {
        var parts = new List<string>();
        foreach (var field in VisionOverlayInfoFormatter.GetOrderedFields(order))
        {
            // Comparing with != true treats a null flag set as "not selected", so no exception is
            // thrown.
            if (fields?.HasFlag(field) != true)
            {
                continue;
            }

            var showIcon = iconFields?.HasFlag(field) == true;
            parts.Add(field switch
            {
                VisionInfoFields.StrengthOfField => $"{(showIcon ? "◆" : "SOF")} 2.1k",
                VisionInfoFields.Clock => $"{(showIcon ? "◷" : "Uhr")} 14:32",
                VisionInfoFields.TrackTemperature => $"{(showIcon ? "▰" : LocalizationService.CurrentLanguage == "en" ? "Track" : "Strecke")} 31.8 °C",
                VisionInfoFields.AirTemperature => $"{(showIcon ? "☁" : "Luft")} 22.4 °C",
                VisionInfoFields.SessionType => $"{(showIcon ? "▸" : "Session")} Race",
                VisionInfoFields.SessionTime => $"{(showIcon ? "⏱" : "Session")} 47:10",
                VisionInfoFields.LapCount => $"{(showIcon ? "↻" : LocalizationService.CurrentLanguage == "en" ? "Lap" : "Runde")} 18",
                VisionInfoFields.Participants => $"{(showIcon ? "♟" : "Teilnehmer")} 24",
                _ => string.Empty
            });
        }

        // A flag with no case above adds an empty part, which still takes part in the join.
        return parts.Count > 0 ? string.Join(" · ", parts) : fallback;
    }
    /// <summary>
    /// Scales the parsed colour's own alpha by the opacity clamped to 0..1. For example, alpha 255
    /// at opacity 0.5 gives 127.5, which the byte cast truncates to 127. An out-of-range opacity
    /// such as 1.4 counts as 1.
    /// </summary>
    private static SolidColorBrush CreatePreviewBrush(string colorText, double opacity)
    {
        var color = ParseColor(colorText, Color.FromRgb(53, 64, 76));
        color.A = (byte)Math.Clamp(color.A * Math.Clamp(opacity, 0, 1), 0, 255);
        return new SolidColorBrush(color);
    }
    /// <summary>
    /// Updates the fuel preview: the level bar's visibility, colour, height and rounding, then the
    /// metric tiles. Keys are taken in the configured order, and only keys in FuelVisibleFields are
    /// shown. Each shown key gets an icon or text label plus a sample value.
    /// </summary>
    private void ApplyFuelPreviewOptions()
    {
        var widget = GetWidget(VisionWidgetKind.FuelCalculator);
        FuelPreviewBarPanel.Visibility = widget.ShowFuelLevelBar ? Visibility.Visible : Visibility.Collapsed;
        FuelPreviewBarFill.Background = new SolidColorBrush(ParseColor(widget.FuelLevelBarColor, Color.FromRgb(255, 61, 46)));
        // The height is clamped to 4..40 before the radius is derived. The radius is 15% of the
        // height, capped at 1.5: height 8 gives 1.2, and any height of 10 or more gives 1.5.
        var height = Math.Clamp(widget.FuelLevelBarHeight, 4, 40);
        var radius = Math.Min(1.5, height * 0.15);
        FuelPreviewBarPanel.Height = height;
        FuelPreviewBarTrack.CornerRadius = new CornerRadius(radius);
        FuelPreviewBarFill.CornerRadius = new CornerRadius(radius);
        // A horizontal layout arranges the fuel tiles in a two-column grid.
        FuelPreviewItemsControl.ItemsPanel = CreateMetricItemsPanel(widget.MetricsVerticalLayout, 2);

        var items = new List<VisionMetricDisplayItem>();
        foreach (var key in VisionMetricLayout.GetOrderedKeys(widget.FuelFieldOrder, FuelMetricKeys))
        {
            if (!VisionMetricLayout.Contains(widget.FuelVisibleFields, key))
            {
                continue;
            }

            var showIcon = VisionMetricLayout.Contains(widget.FuelIconFields, key);
            // A key with no case here falls through to its own name as the label and "—" as the
            // value, so it still renders.
            var label = key switch
            {
                "CurrentFuel" when showIcon => "⛽",
                "CurrentFuel" => "CURRENT FUEL",
                "AveragePerLap" when showIcon => "Ø",
                "AveragePerLap" => "AVG / LAP",
                "FuelRemaining" when showIcon => "↻",
                "FuelRemaining" => "FUEL LAPS LEFT",
                "RefuelNeeded" when showIcon => "+",
                "RefuelNeeded" => "REFUEL NEEDED",
                _ => key
            };
            var value = key switch
            {
                "CurrentFuel" => "32.7 L",
                "AveragePerLap" => "2.90 L",
                "FuelRemaining" => "11.3 laps",
                "RefuelNeeded" => "+5.0 L",
                _ => "—"
            };
            items.Add(new VisionMetricDisplayItem(label, value));
        }
        FuelPreviewItemsControl.ItemsSource = items;
    }

    /// <summary>
    /// Rebuilds the weather preview tiles in a three-column grid or a vertical stack. Unlike fuel,
    /// each metric's visibility comes from its own boolean setting through IsWeatherMetricEnabled
    /// rather than from a field list.
    /// </summary>
    private void ApplyWeatherPreviewOptions()
    {
        var widget = GetWidget(VisionWidgetKind.Weather);
        WeatherPreviewItemsControl.ItemsPanel = CreateMetricItemsPanel(widget.MetricsVerticalLayout, 3);
        var items = new List<VisionMetricDisplayItem>();
        foreach (var key in VisionMetricLayout.GetOrderedKeys(widget.WeatherFieldOrder, WeatherMetricKeys))
        {
            if (!IsWeatherMetricEnabled(widget, key))
            {
                continue;
            }

            var showIcon = VisionMetricLayout.Contains(widget.WeatherIconFields, key);
            var label = key switch
            {
                "Precipitation" => showIcon ? "☂" : "PRECIPITATION",
                "TrackWetness" => showIcon ? "≋" : "TRACK WETNESS",
                "Humidity" => showIcon ? "💧" : "HUMIDITY",
                "WindSpeed" => showIcon ? "➤" : "WIND SPEED",
                "WindDirection" => showIcon ? "↗" : "WIND DIRECTION",
                "SkyCondition" => showIcon ? "☁" : "SKY",
                "TrackTemperature" => showIcon ? "▰" : "TRACK TEMP",
                "AirTemperature" => showIcon ? "◉" : "AIR TEMP",
                _ => key
            };
            var value = key switch
            {
                "Precipitation" => "12 %",
                "TrackWetness" => "Very light",
                "Humidity" => "58 %",
                "WindSpeed" => "15 km/h",
                "WindDirection" => widget.WeatherShowWindDirectionArrow ? "↓  E  90°" : "E  90°",
                "SkyCondition" => "Partly cloudy",
                "TrackTemperature" => "31.8 °C",
                "AirTemperature" => "22.4 °C",
                _ => "—"
            };
            items.Add(new VisionMetricDisplayItem(label, value));
        }

        WeatherPreviewItemsControl.ItemsSource = items;
        // The arrow option only matters when wind direction is shown, so its checkbox is disabled
        // otherwise. Its checked value is left as it is.
        WeatherWindArrowCheckBox.IsEnabled = widget.WeatherShowWindDirection;
    }

    /// <summary>
    /// Returns a fresh template on each call: a StackPanel for vertical layouts, which stacks
    /// vertically by default, or a UniformGrid with the given column count. The column count is
    /// ignored for the vertical layout.
    /// </summary>
    private static ItemsPanelTemplate CreateMetricItemsPanel(bool vertical, int columns)
    {
        var factory = vertical
            ? new FrameworkElementFactory(typeof(StackPanel))
            : new FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.UniformGrid));
        if (!vertical)
        {
            factory.SetValue(System.Windows.Controls.Primitives.UniformGrid.ColumnsProperty, columns);
        }

        return new ItemsPanelTemplate(factory);
    }

    /// <summary>
    /// Maps a weather metric key to its own visibility setting. Any unrecognised key yields false,
    /// so it is never shown.
    /// </summary>
    private static bool IsWeatherMetricEnabled(VisionWidgetSettings widget, string key) => key switch
    {
        "Precipitation" => widget.WeatherShowPrecipitation,
        "TrackWetness" => widget.WeatherShowTrackWetness,
        "Humidity" => widget.WeatherShowHumidity,
        "WindSpeed" => widget.WeatherShowWindSpeed,
        "WindDirection" => widget.WeatherShowWindDirection,
        "SkyCondition" => widget.WeatherShowSkyCondition,
        "TrackTemperature" => widget.WeatherShowTrackTemperature,
        "AirTemperature" => widget.WeatherShowAirTemperature,
        _ => false
    };

    private static Visibility ToVisibility(bool visible)
    {
        return visible ? Visibility.Visible : Visibility.Collapsed;
    }

    private void WidgetCard_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Only a Border whose Tag text parses as a VisionWidgetKind name selects a widget. Any
        // other sender or tag returns early and leaves the event unhandled.
        if (sender is not Border card || !Enum.TryParse<VisionWidgetKind>(card.Tag?.ToString(), out var kind))
        {
            return;
        }

        SelectPreviewWidget(kind);
        // Marking the event handled stops the click from bubbling further up the tree.
        e.Handled = true;
    }

    public void SelectWidget(VisionWidgetKind kind)
    {
        SelectPreviewWidget(kind);
    }

    /// <summary>
    /// Applies an enabled state coming from outside the editor. The _isLoading guard is raised
    /// while the controls are set, so SelectedWidgetEnabledToggle_Changed sees it and neither saves
    /// nor refreshes the engine. The previous guard value is restored rather than cleared, so a
    /// call made during an outer load keeps that load's guard.
    /// </summary>
    public void SyncWidgetEnabled(VisionWidgetKind kind, bool isEnabled)
    {
        var wasLoading = _isLoading;
        _isLoading = true;
        GetWidget(kind).IsEnabled = isEnabled;
        SetWidgetToggleState(kind, isEnabled);
        if (kind == _selectedWidgetKind && SelectedWidgetEnabledToggle is not null)
        {
            SelectedWidgetEnabledToggle.IsChecked = isEnabled;
        }

        _isLoading = wasLoading;
        // The card and preview are refreshed only after the guard is restored.
        UpdateSelectedWidgetCard();
        ApplyPreview();
    }

    /// <summary>
    /// Handles the user flipping the selected widget's toggle; programmatic changes made under
    /// _isLoading are ignored. The order matters: overlay placements are captured into the settings
    /// before they are saved, so current positions are persisted with the new state. The engine
    /// then rereads the settings.
    /// </summary>
    private void SelectedWidgetEnabledToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_isLoading || SelectedWidgetEnabledToggle is null)
        {
            return;
        }

        var widget = GetWidget(_selectedWidgetKind);
        widget.IsEnabled = SelectedWidgetEnabledToggle.IsChecked == true;
        SetWidgetToggleState(_selectedWidgetKind, widget.IsEnabled);
        _visionEngine?.CaptureOverlayPlacements(_visionSettings);
        _settingsService.Save(_applicationSettings);
        _visionEngine?.RefreshSettings();
        UpdateSelectedWidgetCard();
        // Driver widgets are started here only while vision is enabled overall.
        if (DriverWidgetCatalog.IsDriverWidget(_selectedWidgetKind) && _visionSettings.IsEnabled)
        {
            _visionEngine?.StartEnabledOverlays();
        }
    }

    /// <summary>
    /// Mirrors an enabled state onto every toggle bound to the kind: the driver toggle, if the kind
    /// has one in _driverToggles, and the fixed checkbox for that kind. A kind with neither, such
    /// as TrackTemperature, changes no control.
    /// </summary>
    private void SetWidgetToggleState(VisionWidgetKind kind, bool isEnabled)
    {
        if (_driverToggles.TryGetValue(kind, out var driverToggle))
        {
            driverToggle.IsChecked = isEnabled;
        }

        var toggle = kind switch
        {
            VisionWidgetKind.Relative => RelativeCheckBox,
            VisionWidgetKind.Standings => StandingsCheckBox,
            VisionWidgetKind.TrackMap => TrackMapCheckBox,
            VisionWidgetKind.FuelCalculator => FuelCheckBox,
            VisionWidgetKind.DeltaBar => DeltaBarCheckBox,
            VisionWidgetKind.Weather => WeatherCheckBox,
            VisionWidgetKind.IncidentBar => IncidentBarCheckBox,
            VisionWidgetKind.RejoinHelper => RejoinHelperCheckBox,
            VisionWidgetKind.StreamChat => StreamChatCheckBox,
            _ => null
        };
        if (toggle is not null)
        {
            toggle.IsChecked = isEnabled;
        }
    }
    private void SelectPreviewWidget(VisionWidgetKind kind)
    {
        // Does nothing while any of these named elements is null.
        if (RelativePreviewCard is null || StandingsPreviewCard is null ||
            FuelPreviewCard is null || DeltaPreviewCard is null ||
            TrackMapPreviewCard is null || WeatherPreviewCard is null ||
            TemperaturePreviewCard is null || IncidentBarPreviewCard is null ||
            RejoinHelperPreviewCard is null || StreamChatPreviewCard is null ||
            PreviewUnavailableText is null || PreviewTitleText is null)
        {
            return;
        }

        // The editor scrolls back to the top only when the selection actually changes, so
        // reselecting the same widget keeps the scroll position.
        if (_selectedWidgetKind != kind)
        {
            WidgetEditorScrollViewer.ScrollToTop();
        }

        _selectedWidgetKind = kind;
        DriverWidgetPreviewCard.Visibility = DriverWidgetCatalog.IsDriverWidget(kind) ? Visibility.Visible : Visibility.Collapsed;

        var isRelative = kind == VisionWidgetKind.Relative;
        var isStandings = kind == VisionWidgetKind.Standings;
        var isFuel = kind == VisionWidgetKind.FuelCalculator;
        var isDelta = kind == VisionWidgetKind.DeltaBar;
        var isTrackMap = kind == VisionWidgetKind.TrackMap;
        var isWeather = kind == VisionWidgetKind.Weather;
        // Track and air temperature share one preview card. The texts below switch between the two
        // variants.
        var isTemperature = kind == VisionWidgetKind.TrackTemperature
            || kind == VisionWidgetKind.AirTemperature;
        var isIncidentBar = kind == VisionWidgetKind.IncidentBar;
        var isRejoinHelper = kind == VisionWidgetKind.RejoinHelper;
        var isStreamChat = kind == VisionWidgetKind.StreamChat;
        RelativePreviewCard.Visibility = isRelative ? Visibility.Visible : Visibility.Collapsed;
        StandingsPreviewCard.Visibility = isStandings ? Visibility.Visible : Visibility.Collapsed;
        FuelPreviewCard.Visibility = isFuel ? Visibility.Visible : Visibility.Collapsed;
        DeltaPreviewCard.Visibility = isDelta ? Visibility.Visible : Visibility.Collapsed;
        TrackMapPreviewCard.Visibility = isTrackMap ? Visibility.Visible : Visibility.Collapsed;
        WeatherPreviewCard.Visibility = isWeather ? Visibility.Visible : Visibility.Collapsed;
        TemperaturePreviewCard.Visibility = isTemperature ? Visibility.Visible : Visibility.Collapsed;
        IncidentBarPreviewCard.Visibility = isIncidentBar ? Visibility.Visible : Visibility.Collapsed;
        RejoinHelperPreviewCard.Visibility = isRejoinHelper ? Visibility.Visible : Visibility.Collapsed;
        StreamChatPreviewCard.Visibility = isStreamChat ? Visibility.Visible : Visibility.Collapsed;
        if (isTemperature)
        {
            var isTrackTemperature = kind == VisionWidgetKind.TrackTemperature;
            TemperaturePreviewTitleText.Text = isTrackTemperature ? "TRACK TEMPERATURE" : "AIR TEMPERATURE";
            TemperaturePreviewContextText.Text = isTrackTemperature ? "TRACK SURFACE" : "AMBIENT AIR";
            TemperaturePreviewValueText.Text = isTrackTemperature ? "31.8 °C" : "22.4 °C";
        }
        // The "unavailable" notice appears only for kinds that have neither a dedicated card nor
        // driver-widget status.
        PreviewUnavailableText.Visibility = !isRelative && !isStandings && !isFuel && !isDelta
            && !isTrackMap && !isWeather && !isTemperature && !isIncidentBar
            && !isRejoinHelper && !isStreamChat && !DriverWidgetCatalog.IsDriverWidget(kind)
            ? Visibility.Visible
            : Visibility.Collapsed;
        PreviewTitleText.Text = VisionUiTranslator.Translate(GetWidget(kind).DisplayName);
        if (DriverWidgetCatalog.IsDriverWidget(kind))
        {
            // For driver widgets, the translated display name is replaced by the catalog name in
            // the current language.
            PreviewTitleText.Text = DriverWidgetCatalog.Name(kind, LocalizationService.CurrentLanguage == "en");
        }

        var widget = GetWidget(kind);
        // The editor controls are loaded under the _isLoading guard so their change handlers do
        // not write back or save. The previous guard value is restored before the card and preview
        // are refreshed.
        var previousLoading = _isLoading;
        _isLoading = true;
        SelectedWidgetEnabledToggle.IsChecked = widget.IsEnabled;
        ShowHeaderCheckBox.IsChecked = widget.ShowHeader;
        ShowCarNumberCheckBox.IsChecked = widget.ShowCarNumber;
        ShowLicenseCheckBox.IsChecked = widget.ShowLicenseClass;
        LoadSelectedWidgetDesignControls(kind);
        _isLoading = previousLoading;

        UpdateSelectedWidgetCard();
        ApplyPreview();
    }

    /// <summary>
    /// Lazily yields every descendant of type T in depth-first pre-order. Each child is tested and
    /// then searched recursively, so matches nested inside other matches are returned too. The
    /// child count is read from the tree as the loop runs.
    /// </summary>
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject root) where T : DependencyObject
    {
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is T match)
            {
                yield return match;
            }

            foreach (var descendant in FindVisualChildren<T>(child))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// Sets the theme font as the inherited TextElement font on the card, then again on each
    /// TextBlock found in its visual tree. This way a TextBlock with its own font setting is
    /// changed as well.
    /// </summary>
    private void SetPreviewFont(Border card, VisionWidgetKind kind)
    {
        var font = VisionFontCatalog.Create(_visionSettings.GetThemeForWidget(kind).FontFamily);
        TextElement.SetFontFamily(card, font);
        foreach (var textBlock in FindVisualChildren<TextBlock>(card))
        {
            textBlock.FontFamily = font;
        }
    }

    /// <summary>
    /// The background alpha is the parsed alpha times theme.Opacity, clamped to a byte. For
    /// example, the fallback alpha 230 at opacity 0.8 gives 184. A disabled card is dimmed to 25%
    /// unless it is the selected one, which stays fully opaque.
    /// </summary>
    private void ApplyPreviewCardBackground(Border card, VisionWidgetKind kind)
    {
        var theme = _visionSettings.GetThemeForWidget(kind);
        var cardColor = ParseColor(theme.BackgroundColor, Color.FromArgb(230, 18, 21, 27));
        cardColor.A = (byte)Math.Clamp(cardColor.A * theme.Opacity, 0, 255);
        card.Background = new SolidColorBrush(cardColor);
        card.Opacity = kind == _selectedWidgetKind || GetWidget(kind).IsEnabled ? 1 : 0.25;
        card.BorderThickness = GetWidget(kind).ShowBorder ? new Thickness(1) : new Thickness(0);
    }

    /// <summary>
    /// Header and footer use separate theme colours and separate fallback alphas, 242 and 185, both
    /// scaled by theme.Opacity. Only a Panel or a Border receives the brush; any other element type
    /// is left unchanged.
    /// </summary>
    private void ApplyPreviewSectionBackground(FrameworkElement element, VisionWidgetKind kind, bool header)
    {
        var theme = _visionSettings.GetThemeForWidget(kind);
        var color = ParseColor(header ? theme.HeaderBackgroundColor : theme.FooterBackgroundColor, header ? Color.FromArgb(242, 29, 34, 43) : Color.FromArgb(185, 29, 34, 43));
        color.A = (byte)Math.Clamp(color.A * theme.Opacity, 0, 255);
        var brush = new SolidColorBrush(color);
        if (element is Panel panel)
        {
            panel.Background = brush;
        }
        else if (element is Border border)
        {
            border.Background = brush;
        }
    }

    /// <summary>
    /// Updates the track-map preview: rotation, stroke widths, optional layers, turn labels, card
    /// chrome and markers. All stroke widths derive from the track width clamped to 2..24.
    /// </summary>
    private void ApplyTrackMapPreviewOptions()
    {
        var widget = GetWidget(VisionWidgetKind.TrackMap);
        TrackMapPreviewRotateTransform.Angle = widget.TrackMapRotationDegrees;
        var trackWidth = Math.Clamp(widget.TrackMapTrackWidth, 2, 24);
        TrackMapPreviewTrackPath.StrokeThickness = trackWidth;
        // The shadow is the wider of width+8 and width×2.4. Width 4 gives max(12, 9.6) = 12, while
        // width 10 gives max(18, 24) = 24.
        TrackMapPreviewShadowPath.StrokeThickness = Math.Max(trackWidth + 8, trackWidth * 2.4);
        TrackMapPreviewStartFinishLine.StrokeThickness = Math.Clamp(trackWidth, 3, 18);
        // The pit lane is 58% of the track width, clamped to 2..12: width 10 gives 5.8.
        TrackMapPreviewPitPath.StrokeThickness = Math.Clamp(trackWidth * 0.58, 2, 12);
        TrackMapPreviewPitPath.Visibility = widget.TrackMapShowPitLane ? Visibility.Visible : Visibility.Collapsed;
        TrackMapPreviewStartFinishLine.Visibility = widget.TrackMapShowStartFinish ? Visibility.Visible : Visibility.Collapsed;
        TrackMapPreviewTurnNumbersLayer.Visibility = widget.TrackMapShowTurnNumbers ? Visibility.Visible : Visibility.Collapsed;
        // Turn labels are square, from 14 to 60 units, with a corner radius of half the size so
        // they render as circles. The label font is 48% of that, clamped to 8..28: size 30 gives
        // 14.4.
        var turnLabelSize = Math.Clamp(widget.TrackMapTurnLabelSize, 14, 60);
        foreach (var marker in new[] { TrackMapPreviewTurn1, TrackMapPreviewTurn2, TrackMapPreviewTurn3, TrackMapPreviewTurn4 })
        {
            marker.Width = turnLabelSize;
            marker.Height = turnLabelSize;
            marker.CornerRadius = new CornerRadius(turnLabelSize / 2);
            marker.Background = widget.TrackMapTurnNumberBackground
                ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E60A0D12"))
                : Brushes.Transparent;
            marker.BorderThickness = widget.TrackMapTurnNumberBackground
                ? new Thickness(1)
                : new Thickness(0);
            if (marker.Child is TextBlock text)
            {
                text.FontSize = Math.Clamp(turnLabelSize * 0.48, 8, 28);
            }
        }

        // Transparent mode removes the border and collapses the header and footer rows. Otherwise
        // the header row is 48 units only when the header is shown, and the footer row is always
        // 22. The non-transparent branch assigns no background here.
        if (widget.TrackMapTransparentBackground)
        {
            TrackMapPreviewCard.Background = Brushes.Transparent;
            TrackMapPreviewCard.BorderThickness = new Thickness(0);
            TrackMapPreviewHeaderRow.Height = new GridLength(0);
            TrackMapPreviewFooterRow.Height = new GridLength(0);
        }
        else
        {
            TrackMapPreviewCard.BorderThickness = new Thickness(1);
            TrackMapPreviewHeaderRow.Height = widget.ShowHeader ? new GridLength(48) : new GridLength(0);
            TrackMapPreviewFooterRow.Height = new GridLength(22);
        }

        // The player marker uses its own size and colour; the three other-car markers share one
        // size and colour.
        ConfigurePreviewMarker(TrackMapPreviewPlayerMarker, widget.TrackMapPlayerMarkerSize, widget.TrackMapPlayerMarkerColor);
        ConfigurePreviewMarker(TrackMapPreviewOtherMarker1, widget.TrackMapOtherMarkerSize, widget.TrackMapOtherMarkerColor);
        ConfigurePreviewMarker(TrackMapPreviewOtherMarker2, widget.TrackMapOtherMarkerSize, widget.TrackMapOtherMarkerColor);
        ConfigurePreviewMarker(TrackMapPreviewOtherMarker3, widget.TrackMapOtherMarkerSize, widget.TrackMapOtherMarkerColor);
    }

    /// <summary>
    /// Sizes a marker square at the given size, without clamping, and rounds it into a circle with
    /// a radius of half the size. The fill comes from the colour text, with a fixed fallback colour
    /// handed to ParseColor.
    /// </summary>
    private static void ConfigurePreviewMarker(Border marker, double size, string color)
    {
        marker.Width = size;
        marker.Height = size;
        marker.CornerRadius = new CornerRadius(size / 2);
        marker.Background = new SolidColorBrush(ParseColor(color, Color.FromRgb(32, 38, 46)));
    }
}
