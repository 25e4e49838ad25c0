/*
 * Handles editor events of the Vision tab, where most change handlers return early while
 * _isLoading is set and otherwise copy the control state into the settings with
 * ReadControlsIntoSettings, then redraw the preview with ApplyPreview. Every colour button opens
 * the same popup, and _activeColorTarget remembers which design colour a later palette click will
 * set. Reorder buttons move items inside observable editor collections before the same
 * read-and-preview pair runs. Static helpers convert comma-separated key strings and flag values
 * to and from those collections. The stream chat demo and the fuel warning test save the settings,
 * call _visionEngine when it exists and also update a local preview.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Runtime.InteropServices;
using BridaLor;
using BridaLor.Vision;
using BridaLor.Vision.Overlay;
using WinForms = System.Windows.Forms;

namespace BridaLor.Views;

/// <summary>
/// Vision tab for customizable streamer overlays.
/// </summary>
public partial class VisionView : UserControl
{
    /// <summary>
    /// Turns on both the chat widget and Vision, in the settings and in the checkboxes, then saves
    /// and sends the demo to the engine and to the local preview. The engine steps run in order:
    /// placements, then Save, then RefreshSettings, then the message, and each is skipped when
    /// _visionEngine is null.
    /// </summary>
    private void AddStreamChatDemoMessage(string platform)
    {
        // Controls are read first so that unsaved edits are already in the settings when Save runs
        // below.
        ReadControlsIntoSettings();
        GetWidget(VisionWidgetKind.StreamChat).IsEnabled = true;
        _visionSettings.IsEnabled = true;
        // _isLoading is set while the checkboxes change, so their change handlers return early
        // instead of reading the controls again. The earlier value is put back, not just false, so
        // a caller that is already loading stays in that state.
        bool loading = _isLoading;
        _isLoading = true;
        StreamChatCheckBox.IsChecked = true;
        SelectedWidgetEnabledToggle.IsChecked = true;
        VisionEnabledCheckBox.IsChecked = true;
        _isLoading = loading;
        _visionEngine?.CaptureOverlayPlacements(_visionSettings);
        _settingsService.Save(_applicationSettings);
        _visionEngine?.RefreshSettings();
        _visionEngine?.AddStreamChatDemoMessage(platform);
        AddStreamChatPreviewDemoMessage(platform);
        SaveStatusText.Text = $"{platform}-Demonachricht gesendet";
    }

    /// <summary>
    /// Clears the local preview rows and the engine's messages. The status text is set even when
    /// there is no engine.
    /// </summary>
    private void ClearStreamChatButton_Click(object sender, RoutedEventArgs e)
    {
        StreamChatPreviewMessages.Children.Clear();
        _visionEngine?.ClearStreamChatMessages();
        SaveStatusText.Text = "Stream Chat geleert";
    }

    /// <summary>
    /// Builds one TextBlock with an optional timestamp, platform tag and badge, then the author and
    /// the text. Any platform other than "YouTube" (compared case-insensitively) is drawn as
    /// Twitch.
    /// </summary>
    private void AddStreamChatPreviewDemoMessage(string platform)
    {
        var youtube = string.Equals(platform, "YouTube", StringComparison.OrdinalIgnoreCase);
        var theme = _visionSettings.GetThemeForWidget(VisionWidgetKind.StreamChat);
        var widget = GetWidget(VisionWidgetKind.StreamChat);
        // The bottom margin is the message spacing clamped to 0–30, so 45 gives 30 and -5 gives 0.
        // Each theme colour string is passed to ParseColor with a fixed fallback colour.
        var row = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, Math.Clamp(widget.ChatMessageSpacing, 0, 30)),
            Foreground = new SolidColorBrush(ParseColor(theme.TextColor, Color.FromRgb(247, 248, 250)))
        };
        if (widget.ChatShowTimestamp)
        {
            row.Inlines.Add(new Run(DateTime.Now.ToString("HH:mm") + " ")
            {
                Foreground = new SolidColorBrush(ParseColor(theme.MutedTextColor, Color.FromRgb(170, 170, 170))),
                FontSize = 9
            });
        }
        if (widget.ChatShowPlatform)
        {
            row.Inlines.Add(new Run(youtube ? "YT " : "TW ")
            {
                Foreground = new SolidColorBrush(youtube ? Color.FromRgb(255, 78, 69) : Color.FromRgb(169, 112, 255)),
                FontWeight = FontWeights.Bold
            });
        }
        if (widget.ChatShowBadges)
        {
            row.Inlines.Add(new Run(youtube ? "MEMBER " : "SUB ")
            {
                Foreground = new SolidColorBrush(ParseColor(theme.AccentColor, Color.FromRgb(255, 61, 46))),
                FontWeight = FontWeights.Bold,
                FontSize = 9
            });
        }
        // With ChatUseAuthorColors the author name gets the platform colour, otherwise it gets the
        // theme accent.
        row.Inlines.Add(new Run(youtube ? "YouTubeDemo: " : "TwitchDemo: ")
        {
            Foreground = new SolidColorBrush(widget.ChatUseAuthorColors
                ? (youtube ? Color.FromRgb(255, 78, 69) : Color.FromRgb(169, 112, 255))
                : ParseColor(theme.AccentColor, Color.FromRgb(255, 61, 46))),
            FontWeight = FontWeights.Bold
        });
        row.Inlines.Add(new Run(youtube ? "Das ist eine YouTube-Demonachricht 👋" : "Das ist eine Twitch-Demonachricht!"));
        // Inserting at index 0 puts the newest row on top. Nothing is trimmed here, so rows build
        // up until ClearStreamChatButton_Click clears them.
        StreamChatPreviewMessages.Children.Insert(0, row);
    }

    /// <summary>
    /// Ignores changes made while controls are being filled, otherwise copies them into the
    /// settings and refreshes the preview.
    /// </summary>
    private void RelativeContent_Changed(object sender, RoutedEventArgs e)
    {
        if (_isLoading)
        {
            return;
        }

        ReadControlsIntoSettings();
        ApplyPreview();
    }

    /// <summary>
    /// For the font scale slider it also resizes the selected widget by the ratio between the new
    /// scale and the old one, before the usual read, label update and preview.
    /// </summary>
    private void StyleSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_isLoading)
        {
            return;
        }

        if (ReferenceEquals(sender, FontScaleSlider))
        {
            var widget = GetWidget(GetSelectedPreviewKind());
            // The old scale must come from the settings before ReadControlsIntoSettings below
            // writes the new slider value into them. Otherwise the old and new scales would be
            // equal and nothing would resize.
            var oldScale = Math.Clamp(_visionSettings.GetThemeForWidget(widget.Kind).FontScale, 0.5, 2.5);
            // The slider is in percent, so 150 becomes 1.5. Both scales are clamped to 0.5–2.5.
            var newScale = Math.Clamp(FontScaleSlider.Value / 100, 0.5, 2.5);
            // The small tolerance keeps tiny changes from resizing the widget.
            if (Math.Abs(oldScale - newScale) > 0.001)
            {
                // The percentage slider scales the widget's width and height
                // proportionally to the font scale change.
                var scaleFactor = newScale / oldScale;
                widget.Width = Math.Clamp(widget.Width * scaleFactor, 120, 7680);
                widget.Height = Math.Clamp(widget.Height * scaleFactor, 80, 4320);
            }
        }

        ReadControlsIntoSettings();
        UpdateValueLabels();
        ApplyPreview();
    }

    /// <summary>
    /// Enter commits the typed colour through the matching Changed handler. Focus is then cleared
    /// and the key is marked handled so nothing else processes it.
    /// </summary>
    private void AccentColor_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter)
        {
            return;
        }

        AccentColor_Changed(sender, new RoutedEventArgs());
        System.Windows.Input.Keyboard.ClearFocus();
        e.Handled = true;
    }

    private void AccentColorButton_Click(object sender, RoutedEventArgs e)
    {
        OpenColorPopup(AccentColorButton, DesignColorTarget.Accent);
    }

    private void TextColorButton_Click(object sender, RoutedEventArgs e)
    {
        OpenColorPopup(TextColorButton, DesignColorTarget.Text);
    }

    private void BackgroundColorButton_Click(object sender, RoutedEventArgs e)
    {
        OpenColorPopup(BackgroundColorButton, DesignColorTarget.Background);
    }

    private void HeaderBackgroundColorButton_Click(object sender, RoutedEventArgs e)
    {
        OpenColorPopup(HeaderBackgroundColorButton, DesignColorTarget.HeaderBackground);
    }

    private void FooterBackgroundColorButton_Click(object sender, RoutedEventArgs e)
    {
        OpenColorPopup(FooterBackgroundColorButton, DesignColorTarget.FooterBackground);
    }

    private void MutedTextColorButton_Click(object sender, RoutedEventArgs e)
    {
        OpenColorPopup(MutedTextColorButton, DesignColorTarget.MutedText);
    }

    private void DeltaPositiveColorButton_Click(object sender, RoutedEventArgs e) => OpenColorPopup(DeltaPositiveColorButton, DesignColorTarget.Positive);
    private void DeltaNegativeColorButton_Click(object sender, RoutedEventArgs e) => OpenColorPopup(DeltaNegativeColorButton, DesignColorTarget.Negative);

    /// <summary>
    /// One popup serves all design colours. _activeColorTarget decides which colour the next
    /// palette click changes, until another button sets it again.
    /// </summary>
    private void OpenColorPopup(Button placementTarget, DesignColorTarget target)
    {
        _activeColorTarget = target;
        AccentColorPopup.PlacementTarget = placementTarget;
        AccentColorPopup.IsOpen = true;
    }

    /// <summary>
    /// Palette buttons carry their colour string in Tag. A button without a string tag does nothing
    /// and leaves the popup open.
    /// </summary>
    private void AccentPaletteColor_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string color })
        {
            return;
        }

        ApplyDesignColor(_activeColorTarget, color);
        AccentColorPopup.IsOpen = false;
    }

    private void TextColor_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter)
        {
            return;
        }

        TextColor_Changed(sender, new RoutedEventArgs());
        System.Windows.Input.Keyboard.ClearFocus();
        e.Handled = true;
    }

    private void BackgroundColor_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter)
        {
            return;
        }

        BackgroundColor_Changed(sender, new RoutedEventArgs());
        System.Windows.Input.Keyboard.ClearFocus();
        e.Handled = true;
    }

    private void HeaderBackgroundColor_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter)
        {
            return;
        }

        HeaderBackgroundColor_Changed(sender, new RoutedEventArgs());
        System.Windows.Input.Keyboard.ClearFocus();
        e.Handled = true;
    }

    private void FooterBackgroundColor_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter)
        {
            return;
        }

        FooterBackgroundColor_Changed(sender, new RoutedEventArgs());
        System.Windows.Input.Keyboard.ClearFocus();
        e.Handled = true;
    }

    private void MutedTextColor_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter)
        {
            return;
        }

        MutedTextColor_Changed(sender, new RoutedEventArgs());
        System.Windows.Input.Keyboard.ClearFocus();
        e.Handled = true;
    }

    private void FontFamily_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_isLoading)
        {
            return;
        }

        ReadControlsIntoSettings();
        ApplyPreview();
    }

    private void WidgetInfoField_Changed(object sender, RoutedEventArgs e)
    {
        if (_isLoading)
        {
            return;
        }

        ReadControlsIntoSettings();
        ApplyPreview();
    }

    private void InfoFieldMoveUp_Click(object sender, RoutedEventArgs e)
        => MoveInfoField(sender as Button, -1);

    private void InfoFieldMoveDown_Click(object sender, RoutedEventArgs e)
        => MoveInfoField(sender as Button, 1);

    /// <summary>
    /// A Tag of "Footer" (any case) picks the footer list, and any other tag picks the header list.
    /// A direction of -1 moves the item up and +1 moves it down.
    /// </summary>
    private void MoveInfoField(Button? button, int direction)
    {
        if (_isLoading || button?.DataContext is not VisionInfoEditorItem item)
        {
            return;
        }

        var items = string.Equals(button.Tag?.ToString(), "Footer", StringComparison.OrdinalIgnoreCase)
            ? _footerInfoItems
            : _headerInfoItems;
        var oldIndex = items.IndexOf(item);
        var newIndex = oldIndex + direction;
        // Moves past either end are ignored. For example, index 0 moved up gives -1, and the last
        // index moved down gives Count, so both return.
        if (oldIndex < 0 || newIndex < 0 || newIndex >= items.Count)
        {
            return;
        }

        // ObservableCollection.Move raises a move notification so the bound list redraws. The new
        // order is then read back into the settings.
        items.Move(oldIndex, newIndex);
        ReadControlsIntoSettings();
        ApplyPreview();
    }
    private void MetricField_Changed(object sender, RoutedEventArgs e)
    {
        if (_isLoading)
        {
            return;
        }

        ReadControlsIntoSettings();
        ApplyPreview();
    }

    private void FuelWarningOption_Changed(object sender, RoutedEventArgs e)
    {
        if (_isLoading)
        {
            return;
        }

        ReadControlsIntoSettings();
        ApplyPreview();
    }

    /// <summary>
    /// The settings are saved first, then a local warning banner is shown for 4 seconds while the
    /// engine is asked to show its own.
    /// </summary>
    private async void TestFuelWarningButton_Click(object sender, RoutedEventArgs e)
    {
        ReadControlsIntoSettings();
        _settingsService.Save(_applicationSettings);
        ApplyPreview();

        // Build a local preview of the final browser warning display.
        var widget = GetWidget(VisionWidgetKind.FuelCalculator);
        // A blank or whitespace message falls back to "LOW FUEL".
        FuelPreviewWarningText.Text = string.IsNullOrWhiteSpace(widget.FuelWarningMessage)
            ? "LOW FUEL"
            : widget.FuelWarningMessage;
        FuelPreviewWarningText.Foreground = new SolidColorBrush(
            ParseColor(widget.FuelWarningColor, Color.FromRgb(255, 200, 87)));
        // The border reuses the text brush, so both show the same warning colour.
        FuelPreviewWarningPanel.BorderBrush = FuelPreviewWarningText.Foreground;
        FuelPreviewWarningPanel.Visibility = Visibility.Visible;

        _visionEngine?.TestFuelWarning();
        // Each click starts its own 4-second wait, and whichever wait ends first collapses the
        // panel.
        await Task.Delay(4000);
        FuelPreviewWarningPanel.Visibility = Visibility.Collapsed;
    }
    private void MetricFieldMoveUp_Click(object sender, RoutedEventArgs e) => MoveMetricField(sender as Button, -1);
    private void MetricFieldMoveDown_Click(object sender, RoutedEventArgs e) => MoveMetricField(sender as Button, 1);

    /// <summary>
    /// A Tag of "Weather" (any case) picks the weather metrics, and any other tag picks the fuel
    /// metrics. The bounds work as in MoveInfoField.
    /// </summary>
    private void MoveMetricField(Button? button, int direction)
    {
        if (_isLoading || button?.DataContext is not VisionMetricEditorItem item)
        {
            return;
        }

        var items = string.Equals(button.Tag?.ToString(), "Weather", StringComparison.OrdinalIgnoreCase)
            ? _weatherMetricItems
            : _fuelMetricItems;
        var oldIndex = items.IndexOf(item);
        var newIndex = oldIndex + direction;
        if (oldIndex < 0 || newIndex < 0 || newIndex >= items.Count)
        {
            return;
        }

        items.Move(oldIndex, newIndex);
        ReadControlsIntoSettings();
        ApplyPreview();
    }

    private void TableColumnMoveUp_Click(object sender, RoutedEventArgs e) => MoveTableColumn(sender as Button, -1);
    private void TableColumnMoveDown_Click(object sender, RoutedEventArgs e) => MoveTableColumn(sender as Button, 1);

    /// <summary>
    /// Table columns use a single list, so the Tag is not checked.
    /// </summary>
    private void MoveTableColumn(Button? button, int direction)
    {
        if (_isLoading || button?.DataContext is not VisionMetricEditorItem item)
        {
            return;
        }

        var oldIndex = _tableColumnItems.IndexOf(item);
        var newIndex = oldIndex + direction;
        if (oldIndex < 0 || newIndex < 0 || newIndex >= _tableColumnItems.Count)
        {
            return;
        }

        _tableColumnItems.Move(oldIndex, newIndex);
        ReadControlsIntoSettings();
        ApplyPreview();
    }

    private void TrackMapOption_Changed(object sender, RoutedEventArgs e)
    {
        if (_isLoading)
        {
            return;
        }

        ReadControlsIntoSettings();
        ApplyPreview();
    }

    private void StandingsLayout_Changed(object sender, RoutedEventArgs e)
    {
        if (_isLoading)
        {
            return;
        }

        ReadControlsIntoSettings();
        ApplyPreview();
    }

    private void WeatherOption_Changed(object sender, RoutedEventArgs e)
    {
        if (_isLoading)
        {
            return;
        }

        ReadControlsIntoSettings();
        ApplyPreview();
    }

    private void TableOption_Changed(object sender, RoutedEventArgs e)
    {
        if (_isLoading)
        {
            return;
        }

        ReadControlsIntoSettings();
        ApplyPreview();
    }

    private void DeltaOption_Changed(object sender, RoutedEventArgs e)
    {
        if (_isLoading)
        {
            return;
        }

        ReadControlsIntoSettings();
        ApplyPreview();
    }

    /// <summary>
    /// Copies the selected widget's design onto every other widget. The source is skipped by
    /// reference. Save is not called here, so the change lives only in memory until the profile is
    /// saved.
    /// </summary>
    private void ApplyDesignToAllWidgets_Click(object sender, RoutedEventArgs e)
    {
        ReadControlsIntoSettings();
        var source = GetWidget(GetSelectedPreviewKind());
        foreach (var target in _visionSettings.Widgets)
        {
            if (!ReferenceEquals(source, target))
            {
                CopyWidgetDesign(source, target);
            }
        }
        ApplyPreview();
        SaveStatusText.Text = VisionUiTranslator.Translate("Design auf alle Widgets übertragen – Profil speichern");
    }

    /// <summary>
    /// The size factor is worked out before FontScale is overwritten. The target's old scale is its
    /// effective theme scale, and the source's scale is its own value or the global theme value
    /// when it has none. For example, target 1.0 and source 1.25 give a factor of 1.25, so 320×160
    /// becomes 400×200.
    /// </summary>
    private void CopyWidgetDesign(VisionWidgetSettings source, VisionWidgetSettings target)
    {
        var oldScale = Math.Clamp(_visionSettings.GetThemeForWidget(target.Kind).FontScale, 0.5, 2.5);
        var newScale = Math.Clamp(source.FontScale ?? _visionSettings.Theme.FontScale, 0.5, 2.5);
        var scaleFactor = newScale / oldScale;
        target.AccentColor = source.AccentColor;
        target.BackgroundColor = source.BackgroundColor;
        target.HeaderBackgroundColor = source.HeaderBackgroundColor;
        target.FooterBackgroundColor = source.FooterBackgroundColor;
        target.SurfaceColor = source.SurfaceColor;
        target.TextColor = source.TextColor;
        target.MutedTextColor = source.MutedTextColor;
        target.PositiveColor = source.PositiveColor;
        target.NegativeColor = source.NegativeColor;
        target.FontFamily = source.FontFamily;
        // The nullable FontScale is copied as it is, including null.
        target.FontScale = source.FontScale;
        target.SecondaryFontScale = source.SecondaryFontScale;
        target.StyleOpacity = source.StyleOpacity;
        target.CornerRadius = source.CornerRadius;
        target.BorderThickness = source.BorderThickness;
        target.RowHeight = source.RowHeight;
        target.RowSpacing = source.RowSpacing;
        target.AnimationsEnabled = source.AnimationsEnabled;
        // Only colours, fonts, geometry, opacity and animations are copied. Content settings such
        // as info fields or metrics stay unchanged. Size is clamped like in StyleSlider_Changed.
        target.Width = Math.Clamp(target.Width * scaleFactor, 120, 7680);
        target.Height = Math.Clamp(target.Height * scaleFactor, 80, 4320);
    }

    private void LoadInfoFieldControls(VisionWidgetSettings widget)
    {
        LoadInfoEditorItems(_headerInfoItems, widget.HeaderInfoFields, widget.HeaderInfoIconFields, widget.HeaderInfoOrder);
        LoadInfoEditorItems(_footerInfoItems, widget.FooterInfoFields, widget.FooterInfoIconFields, widget.FooterInfoOrder);
    }

    /// <summary>
    /// ORs together the flags of the enabled items in the chosen list. With none enabled the result
    /// is VisionInfoFields.None.
    /// </summary>
    private VisionInfoFields ReadInfoFields(bool header)
    {
        var result = VisionInfoFields.None;
        foreach (var item in header ? _headerInfoItems : _footerInfoItems)
        {
            if (item.IsEnabled)
            {
                result |= item.Field;
            }
        }
        return result;
    }

    /// <summary>
    /// Icon flags are collected on their own, so an item can carry the icon flag while it is
    /// disabled.
    /// </summary>
    private VisionInfoFields ReadIconInfoFields(bool header)
    {
        var result = VisionInfoFields.None;
        foreach (var item in header ? _headerInfoItems : _footerInfoItems)
        {
            if (item.UseIcon)
            {
                result |= item.Field;
            }
        }
        return result;
    }

    /// <summary>
    /// Writes the enum names comma-separated, in the current order of the collection.
    /// </summary>
    private static string SerializeInfoOrder(IEnumerable<VisionInfoEditorItem> items)
        => string.Join(',', items.Select(item => item.Field.ToString()));

    /// <summary>
    /// The order comes from GetOrderedFields. The "== true" comparison turns a null flag set into
    /// false, so a null enabled or icons value leaves every item off.
    /// </summary>
    private static void LoadInfoEditorItems(
        ObservableCollection<VisionInfoEditorItem> target,
        VisionInfoFields? enabled,
        VisionInfoFields? icons,
        string order)
    {
        target.Clear();
        foreach (var field in VisionOverlayInfoFormatter.GetOrderedFields(order))
        {
            target.Add(new VisionInfoEditorItem
            {
                Field = field,
                Label = GetInfoFieldLabel(field),
                IsEnabled = enabled?.HasFlag(field) == true,
                UseIcon = icons?.HasFlag(field) == true
            });
        }
    }

    /// <summary>
    /// German labels go through the translator. Fields not listed use their enum name.
    /// </summary>
    private static string GetInfoFieldLabel(VisionInfoFields field)
        => VisionUiTranslator.Translate(field switch
        {
            VisionInfoFields.StrengthOfField => "SOF",
            VisionInfoFields.Clock => "Uhrzeit",
            VisionInfoFields.TrackTemperature => "Streckentemp.",
            VisionInfoFields.AirTemperature => "Lufttemp.",
            VisionInfoFields.SessionType => "Sessiontyp",
            VisionInfoFields.SessionTime => "Sessionzeit",
            VisionInfoFields.LapCount => "Runden",
            VisionInfoFields.Participants => "Teilnehmer",
            _ => field.ToString()
        });
    /// <summary>
    /// The order string is split, trimmed and stripped of empty entries and of case-insensitive
    /// duplicates, keeping the first. Any default key not yet present is then appended in default
    /// order.
    /// </summary>
    private static void LoadMetricEditorItems(ObservableCollection<VisionMetricEditorItem> target, string order, string visible, string icons, IReadOnlyList<string> defaults, Func<string, string> labelProvider)
    {
        var visibleKeys = ParseMetricKeys(visible);
        var iconKeys = ParseMetricKeys(icons);
        var orderedKeys = (order ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // For example, "FuelRemaining, currentfuel,FuelRemaining" with defaults CurrentFuel,
        // AveragePerLap, FuelRemaining and RefuelNeeded gives FuelRemaining, currentfuel,
        // AveragePerLap, RefuelNeeded. Keys keep the spelling from the order string, and unknown
        // keys stay in the list.
        orderedKeys.AddRange(defaults.Where(key => !orderedKeys.Contains(key, StringComparer.OrdinalIgnoreCase)));
        target.Clear();
        foreach (var key in orderedKeys)
        {
            // Visibility and icon lookups use case-insensitive sets, so "currentfuel" still
            // matches "CurrentFuel".
            target.Add(new VisionMetricEditorItem { Key = key, Label = labelProvider(key), IsEnabled = visibleKeys.Contains(key), UseIcon = iconKeys.Contains(key) });
        }
    }
    /// <summary>
    /// Every column is marked enabled. The order and labels come from VisionTableColumnLayout.
    /// </summary>
    private void LoadTableColumnItems(VisionWidgetSettings widget, VisionWidgetKind kind)
    {
        _tableColumnItems.Clear();
        foreach (var column in VisionTableColumnLayout.GetOrderedColumns(kind, widget.TableColumnOrder))
        {
            _tableColumnItems.Add(new VisionMetricEditorItem
            {
                Key = column,
                Label = VisionTableColumnLayout.GetLabel(column),
                IsEnabled = true
            });
        }
    }

    /// <summary>
    /// A null or empty string gives an empty set. The set ignores case and holds each key once.
    /// </summary>
    private static HashSet<string> ParseMetricKeys(string value) => new((value ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), StringComparer.OrdinalIgnoreCase);
    private static string SerializeMetricKeys(IEnumerable<VisionMetricEditorItem> items) => string.Join(',', items.Select(item => item.Key));
    /// <summary>
    /// Only true when an item with a case-insensitive match on the key is also enabled.
    /// </summary>
    private static bool IsMetricEnabled(IEnumerable<VisionMetricEditorItem> items, string key) => items.Any(item => item.IsEnabled && string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Lists the enabled weather flags in a fixed order, whatever the user's ordering. With no flag
    /// set it returns an empty string.
    /// </summary>
    private static string GetWeatherVisibleFields(VisionWidgetSettings widget)
    {
        var result = new List<string>();
        if (widget.WeatherShowPrecipitation) result.Add("Precipitation");
        if (widget.WeatherShowTrackWetness) result.Add("TrackWetness");
        if (widget.WeatherShowHumidity) result.Add("Humidity");
        if (widget.WeatherShowWindSpeed) result.Add("WindSpeed");
        if (widget.WeatherShowWindDirection) result.Add("WindDirection");
        if (widget.WeatherShowSkyCondition) result.Add("SkyCondition");
        if (widget.WeatherShowTrackTemperature) result.Add("TrackTemperature");
        if (widget.WeatherShowAirTemperature) result.Add("AirTemperature");
        return string.Join(',', result);
    }

    private static string GetFuelMetricLabel(string key) => VisionUiTranslator.Translate(key switch { "CurrentFuel" => "Aktueller Tankinhalt", "AveragePerLap" => "Verbrauch pro Runde", "FuelRemaining" => "Tankreichweite in Runden", "RefuelNeeded" => "Nachfüllmenge", _ => key });
    private static string GetWeatherMetricLabel(string key) => VisionUiTranslator.Translate(key switch { "Precipitation" => "Niederschlag", "TrackWetness" => "Streckennässe", "Humidity" => "Luftfeuchtigkeit", "WindSpeed" => "Windgeschwindigkeit", "WindDirection" => "Windrichtung", "SkyCondition" => "Himmelszustand", "TrackTemperature" => "Streckentemp.", "AirTemperature" => "Lufttemp.", _ => key });
    /// <summary>
    /// Selects the item whose Tag matches the colour, ignoring case. Without a match the first item
    /// is selected, and an empty combo box stays with nothing selected.
    /// </summary>
    private static void SelectColorItem(ComboBox comboBox, string color)
    {
        comboBox.SelectedItem = comboBox.Items.OfType<ComboBoxItem>().FirstOrDefault(item => string.Equals(item.Tag?.ToString(), color, StringComparison.OrdinalIgnoreCase));
        if (comboBox.SelectedIndex < 0 && comboBox.Items.Count > 0)
        {
            comboBox.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// The result always has exactly DefaultClassColors.Length entries. Configured colours fill the
    /// slots by position, missing slots take the default, and extra configured entries are dropped.
    /// </summary>
    private static string[] GetClassColors(string serialized)
    {
        var configured = (serialized ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // For example, with four defaults and "A,B" the result is A, B and then the third and
        // fourth defaults.
        return Enumerable.Range(0, DefaultClassColors.Length)
            .Select(index => index < configured.Length ? configured[index] : DefaultClassColors[index])
            .ToArray();
    }

    /// <summary>
    /// Returns the fallback when no ComboBoxItem is selected or when its Tag is null.
    /// </summary>
    private static string GetSelectedColor(ComboBox comboBox, string fallback)
    {
        if (comboBox.SelectedItem is not ComboBoxItem item)
        {
            return fallback;
        }

        return item.Tag?.ToString() ?? fallback;
    }
}
