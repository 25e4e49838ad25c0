/*
 * Handles the events of the page that edits settings for the overlay widgets, and keeps a live
 * preview of those settings in step with them. Each color text box is normalized against the
 * selected widget's theme, written into that widget's settings and echoed back into the box, and
 * then ApplyPreview redraws everything. ApplyPreview updates resource brushes, swatches and
 * preview cards at once, and restarts a timer so the placed overlays catch up later. The
 * `_isLoading` flag is raised while controls are filled from code, so that handlers do not write
 * back or re-render. Engine events may arrive off the UI thread and are marshalled through the
 * Dispatcher before they touch controls.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using BridaLor.Vision;

namespace BridaLor.Views;

public partial class VisionView
{
    /// <summary>
    /// Matches by comparing each item's Tag text with the number's text, so a value of 2 selects
    /// the item tagged "2". When nothing matches, SelectedItem becomes null and SelectedIndex drops
    /// to -1, and the first item is chosen instead. An empty combo box is left with no selection.
    /// </summary>
    private static void SelectTaggedItem(ComboBox comboBox, int value)
    {
        comboBox.SelectedItem = comboBox.Items.OfType<ComboBoxItem>().FirstOrDefault(item => item.Tag?.ToString() == value.ToString());
        if (comboBox.SelectedIndex < 0 && comboBox.Items.Count > 0)
        {
            comboBox.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Compares tags case-insensitively, skips entries that are not ComboBoxItem, and stops at the
    /// first match. When no tag matches, the first item is selected.
    /// </summary>
    private static void SelectTaggedItem(ComboBox comboBox, string value)
    {
        foreach (var element in comboBox.Items)
        {
            if (element is ComboBoxItem item && string.Equals(item.Tag?.ToString(), value, StringComparison.OrdinalIgnoreCase))
            {
                comboBox.SelectedItem = item;
                return;
            }
        }

        comboBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Returns the fallback when nothing is selected, when the selection is not a ComboBoxItem, or
    /// when its Tag does not parse as an int.
    /// </summary>
    private static int ReadTaggedInt(ComboBox comboBox, int fallback)
    {
        return comboBox.SelectedItem is ComboBoxItem item && int.TryParse(item.Tag?.ToString(), out var value)
            ? value
            : fallback;
    }

    /// <summary>
    /// Accepts 0 to 3 decimal places. Out-of-range values fall back to a default that depends on
    /// the kind. For example, -1 on the Relative widget gives 1, while 5 on Standings gives 3.
    /// </summary>
    private static int ResolveTimingDecimals(VisionWidgetSettings widget, VisionWidgetKind kind)
    {
        var value = widget.TimingDecimalPlaces;
        if (value < 0 || value > 3)
        {
            return kind == VisionWidgetKind.Relative ? 1 : 3;
        }

        return widget.TimingDecimalPlaces;
    }

    /// <summary>
    /// Uses the same 0 to 3 range, but the fallback is always 3 whatever the widget, so 4 becomes 3
    /// and 2 stays 2.
    /// </summary>
    private static int ResolveLapDecimals(int configuredDecimals)
    {
        return configuredDecimals < 0 || configuredDecimals > 3 ? 3 : configuredDecimals;
    }

    /// <summary>
    /// Does the same work as the default branch of ApplyDesignColor, but with the accent color of
    /// the selected preview kind's theme as the fallback. The normalized text is written back, so
    /// the box shows the form that was actually stored.
    /// </summary>
    private void AccentColor_Changed(object sender, RoutedEventArgs e)
    {
        // Without this guard, text set on the box while the controls are being filled would be
        // written into the widget and would trigger a redraw.
        if (_isLoading) return;
        var color = NormalizeColorText(AccentColorTextBox.Text, _visionSettings.GetThemeForWidget(GetSelectedPreviewKind()).AccentColor);
        AccentColorTextBox.Text = color;
        GetWidget(GetSelectedPreviewKind()).AccentColor = color;
        ApplyPreview();
    }

    private void TextColor_Changed(object sender, RoutedEventArgs e)
    {
        if (_isLoading) return;
        // Each of the following handlers maps one text box to one DesignColorTarget and leaves the
        // rest to ApplyDesignColor.
        ApplyDesignColor(DesignColorTarget.Text, TextColorTextBox.Text);
    }

    private void BackgroundColor_Changed(object sender, RoutedEventArgs e)
    {
        if (_isLoading) return;
        ApplyDesignColor(DesignColorTarget.Background, BackgroundColorTextBox.Text);
    }

    private void HeaderBackgroundColor_Changed(object sender, RoutedEventArgs e)
    {
        if (_isLoading) return;
        ApplyDesignColor(DesignColorTarget.HeaderBackground, HeaderBackgroundColorTextBox.Text);
    }

    private void FooterBackgroundColor_Changed(object sender, RoutedEventArgs e)
    {
        if (_isLoading) return;
        ApplyDesignColor(DesignColorTarget.FooterBackground, FooterBackgroundColorTextBox.Text);
    }

    private void MutedTextColor_Changed(object sender, RoutedEventArgs e)
    {
        if (_isLoading) return;
        ApplyDesignColor(DesignColorTarget.MutedText, MutedTextColorTextBox.Text);
    }

    private void DeltaPositiveColor_Changed(object sender, RoutedEventArgs e)
    {
        if (_isLoading) return;
        ApplyDesignColor(DesignColorTarget.Positive, DeltaPositiveColorTextBox.Text);
    }

    private void DeltaNegativeColor_Changed(object sender, RoutedEventArgs e)
    {
        if (_isLoading) return;
        ApplyDesignColor(DesignColorTarget.Negative, DeltaNegativeColorTextBox.Text);
    }

    /// <summary>
    /// The theme value for the chosen target is passed to NormalizeColorText as the fallback. The
    /// result is stored on the widget and copied into the matching text box, and then the preview
    /// is redrawn.
    /// </summary>
    private void ApplyDesignColor(DesignColorTarget target, string value)
    {
        var widget = GetWidget(GetSelectedPreviewKind());
        var theme = _visionSettings.GetThemeForWidget(widget.Kind);
        // Any target not listed here, the accent included, uses the accent color of the theme.
        var fallback = target switch
        {
            DesignColorTarget.Text => theme.TextColor,
            DesignColorTarget.MutedText => theme.MutedTextColor,
            DesignColorTarget.Background => theme.BackgroundColor,
            DesignColorTarget.HeaderBackground => theme.HeaderBackgroundColor,
            DesignColorTarget.FooterBackground => theme.FooterBackgroundColor,
            DesignColorTarget.Positive => theme.PositiveColor,
            DesignColorTarget.Negative => theme.NegativeColor,
            _ => theme.AccentColor
        };
        var color = NormalizeColorText(value, fallback);
        // This switch must stay in step with the fallback switch above. A target added to only one
        // of them would be treated as the accent in the other.
        switch (target)
        {
            case DesignColorTarget.Text:
                widget.TextColor = color;
                TextColorTextBox.Text = color;
                break;
            case DesignColorTarget.Background:
                widget.BackgroundColor = color;
                BackgroundColorTextBox.Text = color;
                break;
            case DesignColorTarget.HeaderBackground:
                widget.HeaderBackgroundColor = color;
                HeaderBackgroundColorTextBox.Text = color;
                break;
            case DesignColorTarget.FooterBackground:
                widget.FooterBackgroundColor = color;
                FooterBackgroundColorTextBox.Text = color;
                break;
            case DesignColorTarget.MutedText:
                widget.MutedTextColor = color;
                MutedTextColorTextBox.Text = color;
                break;
            case DesignColorTarget.Positive:
                widget.PositiveColor = color;
                DeltaPositiveColorTextBox.Text = color;
                break;
            case DesignColorTarget.Negative:
                widget.NegativeColor = color;
                DeltaNegativeColorTextBox.Text = color;
                break;
            default:
                widget.AccentColor = color;
                AccentColorTextBox.Text = color;
                break;
        }
        ApplyPreview();
    }

    /// <summary>
    /// The order matters here. Controls are read into settings first, then current overlay
    /// placements are copied into `_visionSettings`, so both end up in the saved file. The engine
    /// is refreshed only after the save. Without an engine the settings are still saved. The status
    /// text is set directly, without VisionUiTranslator.
    /// </summary>
    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        ReadControlsIntoSettings();
        _visionEngine?.CaptureOverlayPlacements(_visionSettings);
        _settingsService.Save(_applicationSettings);
        _visionEngine?.RefreshSettings();
        SaveStatusText.Text = "Gespeichert";
    }

    /// <summary>
    /// With no engine there is nothing to position, so the click is ignored.
    /// </summary>
    private void EditPositionsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_visionEngine == null)
        {
            return;
        }

        // When no overlay is showing, the current settings are saved and the enabled overlays are
        // started first, so edit mode has something on screen to move.
        if (!_visionEngine.AreAnyOverlaysVisible)
        {
            ReadControlsIntoSettings();
            _visionEngine.CaptureOverlayPlacements(_visionSettings);
            _settingsService.Save(_applicationSettings);
            _visionEngine.RefreshSettings();
            _visionEngine.StartEnabledOverlays();
        }

        // Toggles edit mode, then updates the button caption to match the new state.
        _visionEngine.SetEditMode(!_visionEngine.IsEditMode);
        UpdateOverlayButtons();
    }

    /// <summary>
    /// The engine may raise this event from another thread. BeginInvoke queues the update on the UI
    /// thread without waiting, and calls already on the UI thread run it at once.
    /// </summary>
    private void VisionEngine_StateChanged()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(UpdateOverlayButtons));
            return;
        }

        UpdateOverlayButtons();
    }

    private void VisionEngine_StreamChatStatusChanged(string status)
    {
        if (!Dispatcher.CheckAccess())
        {
            // Re-enters this same method on the UI thread, where CheckAccess succeeds and the
            // label is set.
            Dispatcher.BeginInvoke(new Action(() => VisionEngine_StreamChatStatusChanged(status)));
            return;
        }

        StreamChatConnectionStatusText.Text = status;
    }

    /// <summary>
    /// Raises `_isLoading` while the checkboxes are set from engine state, so their change handlers
    /// do not act on this programmatic update. The earlier value is restored rather than cleared,
    /// so a caller that is already loading keeps its guard.
    /// </summary>
    private void UpdateOverlayButtons()
    {
        var engineAvailable = _visionEngine != null;
        var previousLoading = _isLoading;
        _isLoading = true;
        VisionEnabledCheckBox.IsChecked = _visionEngine?.AreAnyOverlaysVisible == true;
        // Without an engine, the checkbox shows the saved BrowserSourceEnabled setting.
        ObsEnabledCheckBox.IsChecked = _visionEngine?.IsBrowserSourceEnabled ?? _visionSettings.BrowserSourceEnabled;
        _isLoading = previousLoading;
        EditPositionsButton.IsEnabled = engineAvailable;
        EditPositionsButton.Content = _visionEngine?.IsEditMode == true ? "Positionen sperren" : "Positionen bearbeiten";
    }

    /// <summary>
    /// Stops the preview timer and detaches from the engine and from the static LanguageChanged
    /// event, which would otherwise keep this view referenced. It also removes its own Loaded and
    /// Unloaded handlers, so a later reload does not run VisionView_Loaded again.
    /// </summary>
    private void VisionView_Unloaded(object sender, RoutedEventArgs e)
    {
        _driverPreviewTimer?.Stop();
        if (_visionEngine != null)
        {
            _visionEngine.StateChanged -= VisionEngine_StateChanged;
            _visionEngine.StreamChatStatusChanged -= VisionEngine_StreamChatStatusChanged;
        }

        BridaLor.Services.LocalizationService.LanguageChanged -= LocalizationService_LanguageChanged;
        Loaded -= VisionView_Loaded;
        Unloaded -= VisionView_Unloaded;
    }

    private void VisionView_Loaded(object sender, RoutedEventArgs e)
    {
        VisionUiTranslator.Apply(this);
        ApplyWidgetNavigationLabels();
    }

    /// <summary>
    /// Translates the page again and rebuilds the labels, then reloads every control from settings
    /// with `_isLoading` raised, so no handler writes the reloaded values back.
    /// </summary>
    private void LocalizationService_LanguageChanged(object? sender, EventArgs e)
    {
        VisionUiTranslator.Apply(this);
        TranslateSettingsGroups();
        ApplyWidgetNavigationLabels();
        // Reload the controls and restore the selected widget.
        var selectedKind = _selectedWidgetKind;
        // The previous loading state is restored instead of set to false, so a language change
        // during a load leaves the guard in place.
        var previousLoading = _isLoading;
        _isLoading = true;
        LoadControlsFromSettings();
        _isLoading = previousLoading;
        SelectPreviewWidget(selectedKind);
    }

    /// <summary>
    /// Any language other than "en" gets the German captions. The widget card titles come from
    /// LocalizationService keys instead.
    /// </summary>
    private void ApplyWidgetNavigationLabels()
    {
        ObsCopyUrlButton.Content = BridaLor.Services.LocalizationService.CurrentLanguage == "en" ? "Copy URL" : "URL kopieren";
        ObsEnabledCheckBox.Content = BridaLor.Services.LocalizationService.CurrentLanguage == "en"
            ? "External browser source"
            : "Externe Browserquelle";
        ObsEnabledCheckBox.ToolTip = BridaLor.Services.LocalizationService.CurrentLanguage == "en"
            ? "Off: no Vision export to OBS. Desktop overlays remain active."
            : "Aus: kein Vision-Export an OBS. Desktop-Overlays bleiben aktiv.";
        UpdateDriverLabels();
        TrackMapWidgetCardText.Text = BridaLor.Services.LocalizationService.Get("VisionWidgetTrackMap");
        FuelWidgetCardText.Text = BridaLor.Services.LocalizationService.Get("VisionWidgetFuelCalculator");
        WeatherWidgetCardText.Text = BridaLor.Services.LocalizationService.Get("VisionWidgetWeather");
    }

    /// <summary>
    /// Replaces the settings object in both fields, so a later Save writes the defaults. Nothing is
    /// written to disk here. `_isLoading` is cleared before ApplyPreview, so the live-apply timer
    /// is restarted as well.
    /// </summary>
    private void ResetButton_Click(object sender, RoutedEventArgs e)
    {
        _visionSettings = new VisionSettings();
        _applicationSettings.Vision = _visionSettings;
        _isLoading = true;
        LoadControlsFromSettings();
        _isLoading = false;
        ApplyPreview();
        SaveStatusText.Text = VisionUiTranslator.Translate("Standard geladen – noch nicht gespeichert");
    }

    private void ApplyPreview()
    {
        UpdateGroupedWidgetSettings();
        UpdateDriverPreview();

        // The preview reacts immediately, but the placed overlay is updated a moment later.
        // This avoids applying the overlay for every keystroke or slider movement.
        if (!_isLoading)
        {
            // Stopping before starting restarts the countdown, so only the last change in a burst
            // reaches the overlay. While loading, the timer is left alone.
            _liveApplyTimer.Stop();
            _liveApplyTimer.Start();
        }

        // The resource brushes, font sizes and swatches all follow the selected widget's theme.
        // The cards further down each use their own widget's theme.
        var theme = _visionSettings.GetThemeForWidget(_selectedWidgetKind);
        var accent = ParseColor(theme.AccentColor, Color.FromRgb(255, 61, 46));
        SetResourceBrushColor("VisionAccentBrush", accent);
        // An alpha of 46 out of 255 gives the soft accent roughly 18% opacity over the same RGB.
        SetResourceBrushColor("VisionAccentSoftBrush", Color.FromArgb(46, accent.R, accent.G, accent.B));
        var text = ParseColor(theme.TextColor, Color.FromRgb(247, 248, 250));
        var muted = ParseColor(theme.MutedTextColor, Color.FromRgb(162, 170, 184));
        var background = ParseColor(theme.BackgroundColor, Color.FromArgb(230, 18, 21, 27));
        var header = ParseColor(theme.HeaderBackgroundColor, Color.FromArgb(242, 29, 34, 43));
        var footer = ParseColor(theme.FooterBackgroundColor, Color.FromArgb(185, 29, 34, 43));
        SetResourceBrushColor("VisionTextBrush", text);
        SetResourceBrushColor("VisionMutedBrush", muted);
        SetResourceBrushColor("VisionHeadingBrush", text);
        // Base sizes of 9 and 12 are scaled and clamped. For example, a FontScale of 1.5 gives a
        // primary size of 18, while 3 would give 36 and is clamped to 30.
        Resources["VisionSecondaryFontSize"] = Math.Clamp(9d * theme.SecondaryFontScale, 5d, 24d);
        Resources["VisionPrimaryFontSize"] = Math.Clamp(12d * theme.FontScale, 6d, 30d);
        var positive = ParseColor(theme.PositiveColor, Color.FromRgb(78, 214, 156));
        var negative = ParseColor(theme.NegativeColor, Color.FromRgb(255, 92, 104));
        SetResourceBrushColor("VisionPositiveBrush", positive);
        SetResourceBrushColor("VisionNegativeBrush", negative);
        AccentColorSwatch.Background = new SolidColorBrush(accent);
        TextColorSwatch.Background = new SolidColorBrush(text);
        MutedTextColorSwatch.Background = new SolidColorBrush(muted);
        BackgroundColorSwatch.Background = new SolidColorBrush(background);
        HeaderBackgroundColorSwatch.Background = new SolidColorBrush(header);
        FooterBackgroundColorSwatch.Background = new SolidColorBrush(footer);
        DeltaPositiveColorSwatch.Background = new SolidColorBrush(positive);
        DeltaNegativeColorSwatch.Background = new SolidColorBrush(negative);

        UpdateSelectedWidgetCard();
        RelativePreviewCard.CornerRadius = new CornerRadius(_visionSettings.GetThemeForWidget(VisionWidgetKind.Relative).CornerRadius);
        StandingsPreviewCard.CornerRadius = new CornerRadius(_visionSettings.GetThemeForWidget(VisionWidgetKind.Standings).CornerRadius);
        FuelPreviewCard.CornerRadius = new CornerRadius(_visionSettings.GetThemeForWidget(VisionWidgetKind.FuelCalculator).CornerRadius);
        DeltaPreviewCard.CornerRadius = new CornerRadius(_visionSettings.GetThemeForWidget(VisionWidgetKind.DeltaBar).CornerRadius);
        TrackMapPreviewCard.CornerRadius = new CornerRadius(_visionSettings.GetThemeForWidget(VisionWidgetKind.TrackMap).CornerRadius);
        WeatherPreviewCard.CornerRadius = new CornerRadius(_visionSettings.GetThemeForWidget(VisionWidgetKind.Weather).CornerRadius);
        IncidentBarPreviewCard.CornerRadius = new CornerRadius(_visionSettings.GetThemeForWidget(VisionWidgetKind.IncidentBar).CornerRadius);
        RejoinHelperPreviewCard.CornerRadius = new CornerRadius(_visionSettings.GetThemeForWidget(VisionWidgetKind.RejoinHelper).CornerRadius);
        StreamChatPreviewCard.CornerRadius = new CornerRadius(_visionSettings.GetThemeForWidget(VisionWidgetKind.StreamChat).CornerRadius);
        // The temperature card is shared by the track and air temperature widgets, so it takes the
        // selected widget's theme instead of a fixed kind.
        TemperaturePreviewCard.CornerRadius = new CornerRadius(theme.CornerRadius);
        ApplyPreviewCardBackground(RelativePreviewCard, VisionWidgetKind.Relative);
        ApplyPreviewCardBackground(StandingsPreviewCard, VisionWidgetKind.Standings);
        ApplyPreviewCardBackground(FuelPreviewCard, VisionWidgetKind.FuelCalculator);
        ApplyPreviewCardBackground(DeltaPreviewCard, VisionWidgetKind.DeltaBar);
        ApplyPreviewCardBackground(TrackMapPreviewCard, VisionWidgetKind.TrackMap);
        ApplyPreviewCardBackground(WeatherPreviewCard, VisionWidgetKind.Weather);
        ApplyPreviewCardBackground(IncidentBarPreviewCard, VisionWidgetKind.IncidentBar);
        ApplyPreviewCardBackground(RejoinHelperPreviewCard, VisionWidgetKind.RejoinHelper);
        ApplyPreviewCardBackground(StreamChatPreviewCard, VisionWidgetKind.StreamChat);
        ApplyPreviewCardBackground(TemperaturePreviewCard, _selectedWidgetKind);
        ApplyPreviewSectionBackground(RelativePreviewHeader, VisionWidgetKind.Relative, true);
        ApplyPreviewSectionBackground(RelativePreviewFooter, VisionWidgetKind.Relative, false);
        ApplyPreviewSectionBackground(StandingsPreviewHeader, VisionWidgetKind.Standings, true);
        ApplyPreviewSectionBackground(StandingsPreviewFooter, VisionWidgetKind.Standings, false);
        ApplyPreviewSectionBackground(FuelPreviewHeader, VisionWidgetKind.FuelCalculator, true);
        ApplyPreviewSectionBackground(FuelPreviewFooter, VisionWidgetKind.FuelCalculator, false);
        ApplyPreviewSectionBackground(DeltaPreviewHeader, VisionWidgetKind.DeltaBar, true);
        ApplyPreviewSectionBackground(DeltaPreviewFooter, VisionWidgetKind.DeltaBar, false);
        ApplyPreviewSectionBackground(TrackMapPreviewHeader, VisionWidgetKind.TrackMap, true);
        ApplyPreviewSectionBackground(TrackMapPreviewFooter, VisionWidgetKind.TrackMap, false);
        ApplyPreviewSectionBackground(WeatherPreviewHeader, VisionWidgetKind.Weather, true);
        ApplyPreviewSectionBackground(WeatherPreviewFooter, VisionWidgetKind.Weather, false);
        ApplyPreviewSectionBackground(StreamChatPreviewHeader, VisionWidgetKind.StreamChat, true);
        ApplyPreviewSectionBackground(TemperaturePreviewHeader, _selectedWidgetKind, true);

        // Each card is scaled by its widget's FontScale through LayoutTransform, which enlarges
        // borders and spacing as well as text. Unlike the font-size resources above, this scale is
        // not clamped.
        RelativePreviewCard.LayoutTransform = new ScaleTransform(_visionSettings.GetThemeForWidget(VisionWidgetKind.Relative).FontScale, _visionSettings.GetThemeForWidget(VisionWidgetKind.Relative).FontScale);
        StandingsPreviewCard.LayoutTransform = new ScaleTransform(_visionSettings.GetThemeForWidget(VisionWidgetKind.Standings).FontScale, _visionSettings.GetThemeForWidget(VisionWidgetKind.Standings).FontScale);
        FuelPreviewCard.LayoutTransform = new ScaleTransform(_visionSettings.GetThemeForWidget(VisionWidgetKind.FuelCalculator).FontScale, _visionSettings.GetThemeForWidget(VisionWidgetKind.FuelCalculator).FontScale);
        DeltaPreviewCard.LayoutTransform = new ScaleTransform(_visionSettings.GetThemeForWidget(VisionWidgetKind.DeltaBar).FontScale, _visionSettings.GetThemeForWidget(VisionWidgetKind.DeltaBar).FontScale);
        TrackMapPreviewCard.LayoutTransform = new ScaleTransform(_visionSettings.GetThemeForWidget(VisionWidgetKind.TrackMap).FontScale, _visionSettings.GetThemeForWidget(VisionWidgetKind.TrackMap).FontScale);
        WeatherPreviewCard.LayoutTransform = new ScaleTransform(_visionSettings.GetThemeForWidget(VisionWidgetKind.Weather).FontScale, _visionSettings.GetThemeForWidget(VisionWidgetKind.Weather).FontScale);
        IncidentBarPreviewCard.LayoutTransform = new ScaleTransform(_visionSettings.GetThemeForWidget(VisionWidgetKind.IncidentBar).FontScale, _visionSettings.GetThemeForWidget(VisionWidgetKind.IncidentBar).FontScale);
        RejoinHelperPreviewCard.LayoutTransform = new ScaleTransform(_visionSettings.GetThemeForWidget(VisionWidgetKind.RejoinHelper).FontScale, _visionSettings.GetThemeForWidget(VisionWidgetKind.RejoinHelper).FontScale);
        StreamChatPreviewCard.LayoutTransform = new ScaleTransform(_visionSettings.GetThemeForWidget(VisionWidgetKind.StreamChat).FontScale, _visionSettings.GetThemeForWidget(VisionWidgetKind.StreamChat).FontScale);
        TemperaturePreviewCard.LayoutTransform = new ScaleTransform(theme.FontScale, theme.FontScale);
        SetPreviewFont(RelativePreviewCard, VisionWidgetKind.Relative);
        SetPreviewFont(StandingsPreviewCard, VisionWidgetKind.Standings);
        SetPreviewFont(FuelPreviewCard, VisionWidgetKind.FuelCalculator);
        SetPreviewFont(DeltaPreviewCard, VisionWidgetKind.DeltaBar);
        SetPreviewFont(TrackMapPreviewCard, VisionWidgetKind.TrackMap);
        SetPreviewFont(WeatherPreviewCard, VisionWidgetKind.Weather);
        SetPreviewFont(IncidentBarPreviewCard, VisionWidgetKind.IncidentBar);
        SetPreviewFont(RejoinHelperPreviewCard, VisionWidgetKind.RejoinHelper);
        SetPreviewFont(StreamChatPreviewCard, VisionWidgetKind.StreamChat);
        SetPreviewFont(TemperaturePreviewCard, _selectedWidgetKind);

        var relative = GetWidget(VisionWidgetKind.Relative);
        RelativePreviewHeader.Visibility = relative.ShowHeader ? Visibility.Visible : Visibility.Collapsed;
        StandingsPreviewHeader.Visibility = GetWidget(VisionWidgetKind.Standings).ShowHeader ? Visibility.Visible : Visibility.Collapsed;
        FuelPreviewHeader.Visibility = GetWidget(VisionWidgetKind.FuelCalculator).ShowHeader ? Visibility.Visible : Visibility.Collapsed;
        var delta = GetWidget(VisionWidgetKind.DeltaBar);
        DeltaPreviewHeader.Visibility = delta.ShowHeader ? Visibility.Visible : Visibility.Collapsed;
        DeltaPreviewFooter.Visibility = delta.DeltaShowLapTimes ? Visibility.Visible : Visibility.Collapsed;
        // This must run after ApplyPreviewCardBackground and ApplyPreviewSectionBackground,
        // because it overrides the brushes they set. The else branch only restores the border,
        // since the backgrounds were already set above on this call.
        if (delta.DeltaTransparentBackground)
        {
            DeltaPreviewCard.Background = Brushes.Transparent;
            DeltaPreviewCard.BorderThickness = new Thickness(0);
            DeltaPreviewHeader.Background = Brushes.Transparent;
            DeltaPreviewFooter.Background = Brushes.Transparent;
        }
        else
        {
            DeltaPreviewCard.BorderThickness = new Thickness(1);
        }
        TrackMapPreviewHeader.Visibility = GetWidget(VisionWidgetKind.TrackMap).ShowHeader ? Visibility.Visible : Visibility.Collapsed;
        ApplyTrackMapPreviewOptions();
        WeatherPreviewHeader.Visibility = GetWidget(VisionWidgetKind.Weather).ShowHeader ? Visibility.Visible : Visibility.Collapsed;
        // Only a temperature widget drives the temperature header. For any other selection, its
        // visibility is left as it was.
        BridaLor.Vision.VisionWidgetSettings? temperatureWidget =
            _selectedWidgetKind == VisionWidgetKind.TrackTemperature || _selectedWidgetKind == VisionWidgetKind.AirTemperature
                ? GetWidget(_selectedWidgetKind)
                : null;
        if (temperatureWidget != null)
        {
            TemperaturePreviewHeader.Visibility = temperatureWidget.ShowHeader ? Visibility.Visible : Visibility.Collapsed;
        }
        // The sample driver name shows a car number only when the Relative widget is set to show
        // car numbers.
        PreviewDriverNameText.Text = relative.ShowCarNumber ? "Alex Muster · #117" : "Alex Muster";
        // The remaining per-widget option, typography and info-field updates run last, after the
        // shared theme, scaling and header visibility are in place.
        ApplyTablePreviewOptions();
        ApplyFuelPreviewOptions();
        ApplyWeatherPreviewOptions();
        ApplyPreviewTypography();
        ApplyPreviewInfoFields();
    }
}
