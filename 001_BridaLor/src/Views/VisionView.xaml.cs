/*
 * Part of the Vision settings view that copies and toggles the OBS browser-source URL and builds
 * the driver-widget navigation. For each catalog kind, InitializeDriverWidgets creates a card
 * holding a name label and a switch, and stores all three controls in dictionaries keyed by that
 * kind. It also sets up an example preview surface that a 50 ms timer refreshes. LoadDriverToggles
 * and UpdateDriverLabels walk those dictionaries, so they find nothing to update until
 * InitializeDriverWidgets has run. The _isLoading flag keeps change handlers from reacting while
 * switches are set from code.
 */
using System.Diagnostics;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using BridaLor.Services;
using BridaLor.Settings;
using BridaLor.Vision;
using BridaLor.Vision.Driver;
using BridaLor.Vision.Overlay;
using ModuleLogger = BridaLor.Services.ModuleLogger;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace BridaLor.Views;

public partial class VisionView : UserControl
{
    /// <summary>
    /// These three dictionaries share the same keys, one entry per catalog kind, so a kind finds
    /// its switch, card and label alike.
    /// </summary>
    private readonly Dictionary<VisionWidgetKind, ToggleButton> _driverToggles = new();
    private readonly Dictionary<VisionWidgetKind, Border> _driverCards = new();
    private readonly Dictionary<VisionWidgetKind, TextBlock> _driverLabels = new();
    private DriverWidgetSurface _driverPreview;
    private readonly Stopwatch _driverPreviewClock = Stopwatch.StartNew();
    /// <summary>
    /// Each entry pairs a label with its German and English text.
    /// </summary>
    private readonly List<(TextBlock Label, string German, string English)> _settingsGroups = new();
    private readonly VisionSettingsCardPanel _settingsCards = new();
    private readonly SettingsService _settingsService;
    private readonly VisionEngine _visionEngine;
    private ApplicationSettings _applicationSettings;
    private VisionSettings _visionSettings;
    /// <summary>
    /// While true, change handlers skip their work, so values set from code are not sent back to
    /// settings or the engine.
    /// </summary>
    private bool _isLoading;
    private VisionWidgetKind _selectedWidgetKind = VisionWidgetKind.Relative;
    private DesignColorTarget _activeColorTarget = DesignColorTarget.Accent;
    private TextBox _seriesLabelBox;
    private TextBlock _seriesLabelCaption;
    private StackPanel _seriesLabelField;
    private readonly Dictionary<TextBlock, double> _previewBaseFontSizes = new();
    private readonly HashSet<TextBlock> _previewPrimaryTextBlocks = new();
    private readonly HashSet<TextBlock> _previewMutedTextBlocks = new();
    private readonly ObservableCollection<VisionInfoEditorItem> _headerInfoItems = new();
    private readonly ObservableCollection<VisionInfoEditorItem> _footerInfoItems = new();
    private readonly ObservableCollection<VisionMetricEditorItem> _fuelMetricItems = new();
    private readonly ObservableCollection<VisionMetricEditorItem> _weatherMetricItems = new();
    private readonly ObservableCollection<VisionMetricEditorItem> _tableColumnItems = new();

    private void ObsEnabled_Changed(object sender, RoutedEventArgs e)
    {
        // Returning while loading keeps a checkbox synced from code from re-sending its own state
        // to the engine.
        if (_isLoading || _visionEngine == null) return;
        _visionEngine.SetBrowserSourceEnabled(ObsEnabledCheckBox.IsChecked == true);
    }

    private void ObsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_visionEngine == null) return;
        try
        {
            // Clipboard access can throw if another process holds the clipboard, which the catch
            // turns into a message instead of a crash.
            Clipboard.SetText(_visionEngine.GetBrowserSourceUrl());
            // Only a Button sender gets the confirmation tooltip; the copy itself has already
            // happened.
            if (sender is Button button)
                button.ToolTip = LocalizationService.CurrentLanguage == "en"
                    ? "URL copied. Enable External browser source and Vision to export to OBS."
                    : "URL kopiert. Für OBS müssen externe Browserquelle und Vision eingeschaltet sein.";
        }
        catch
        {
            MessageBox.Show(LocalizationService.CurrentLanguage == "en"
                ? "Could not copy the URL. Please try again."
                : "Die URL konnte nicht kopiert werden. Bitte erneut versuchen.", "Vision");
        }
    }

    /// <summary>
    /// Only the exact code "en" gives English; every other language value falls back to German.
    /// </summary>
    private bool DriverEn => LocalizationService.CurrentLanguage == "en";
    private string DriverL(string de, string en) => DriverEn ? en : de;

    private void InitializeDriverWidgets()
    {
        foreach (var kind in DriverWidgetCatalog.Kinds)
        {
            var grid = new Grid();
            var label = new TextBlock
            {
                Text = DriverWidgetCatalog.Name(kind, DriverEn),
                Foreground = Brushes.White, FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 48, 0), TextTrimming = TextTrimming.CharacterEllipsis
            };
            // Card and switch both store the kind's name as a string in Tag.
            var toggle = new ToggleButton
            {
                Tag = kind.ToString(), Style = (Style)FindResource("VisionWidgetSwitchStyle"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            toggle.Checked += WidgetToggle_Changed;
            toggle.Unchecked += WidgetToggle_Changed;
            grid.Children.Add(label);
            grid.Children.Add(toggle);
            var card = new Border
            {
                Child = grid, Tag = kind.ToString(), Style = (Style)FindResource("VisionWidgetCardStyle")
            };
            card.MouseLeftButtonDown += WidgetCard_MouseLeftButtonDown;
            DriverWidgetNavigation.Children.Add(card);
            // Dictionary.Add throws on a duplicate key, so a kind listed twice, or a second call
            // of this method, raises an exception.
            _driverToggles.Add(kind, toggle);
            _driverLabels.Add(kind, label);
            _driverCards.Add(kind, card);
        }
        _driverPreview = new DriverWidgetSurface { IsExample = true };
        DriverWidgetPreviewCard.Child = _driverPreview;
        // 50 ms gives about 20 refreshes per second, but each tick redraws only while the control
        // is loaded and a driver widget is selected.
        _driverPreviewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        _driverPreviewTimer.Tick += (_, _) =>
        {
            if (IsLoaded && DriverWidgetCatalog.IsDriverWidget(_selectedWidgetKind))
                UpdateDriverPreview();
        };
        // The timer starts on the first Loaded event, not here, so no ticks run before the view is
        // shown.
        Loaded += (_, _) => _driverPreviewTimer.Start();
    }

    private void LoadDriverToggles()
    {
        // Saving and restoring the previous value lets this run inside an outer load without
        // clearing that load's flag when it ends.
        var loading = _isLoading;
        _isLoading = true;
        foreach (var item in _driverToggles)
            item.Value.IsChecked = GetWidget(item.Key).IsEnabled;
        _isLoading = loading;
    }

    /// <summary>
    /// Rereads each name from the catalog in the current language so the labels follow a language
    /// switch.
    /// </summary>
    private void UpdateDriverLabels()
    {
        foreach (var item in _driverLabels)
            item.Value.Text = DriverWidgetCatalog.Name(item.Key, DriverEn);
    }
}
