/*
 * Renders a live standings table in a borderless overlay window and keeps it in step with settings
 * and telemetry snapshots. ApplySettings reads the standings widget and theme, sets brushes,
 * column widths and scale, and stores both for the resize handlers and for row grids as they load.
 * UpdateSnapshot turns each StandingsSnapshot into class-header and driver items and merges them
 * by index into one persistent ObservableCollection, so existing row view models are updated in
 * place, then fits the window height. In edit mode the window takes mouse input for dragging, and
 * the shape editor's resize events rescale the content and store a manual height. Outside edit
 * mode, Win32 extended styles make the window click-through and non-activating. Row grids only get
 * their column layout once ApplySettings has stored a widget.
 */
using System;
using System.Windows;
using System.Globalization;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using BridaLor.Services;
using BridaLor.Vision;
using BridaLor.Vision.Standings;

namespace BridaLor.Vision.Overlay;

public partial class StandingsOverlayWindow : Window
{
    /// <summary>
    /// Shared by every overlay instance and keyed by value, fallback and opacity. Lookups ignore
    /// case, so color strings that differ only in letter case share one brush. Access is locked in
    /// CreateBrush.
    /// </summary>
    private static readonly Dictionary<string, SolidColorBrush> BrushCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Win32 extended-style index, plus the transparent (click-through), tool-window and
    /// no-activate style bits that ApplyExtendedWindowStyle sets or clears.
    /// </summary>
    private const int GwlExStyle     = -20;
    private const long WsExTransparent = 0x0000_0020L;
    private const long WsExToolWindow  = 0x0000_0080L;
    private const long WsExNoActivate  = 0x0800_0000L;

    /// <summary>
    /// Pointer-sized entry points for 64-bit processes. The 32-bit variants below are used
    /// otherwise; GetWindowLongPtr and SetWindowLongPtr pick between them by IntPtr.Size.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr64(nint handle, int index);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong32(nint handle, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr64(nint handle, int index, nint newStyle);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static extern int SetWindowLong32(nint handle, int index, int newStyle);

    /// <summary>
    /// Raised after a drag move or a completed resize, so the owner can read and persist the new
    /// window bounds.
    /// </summary>
    public event Action? BoundsChanged;

    /// <summary>
    /// Toggled by SetEditMode. It gates dragging, resize handling, the edit badge and the window's
    /// click-through style.
    /// </summary>
    private bool _isEditMode;
    /// <summary>
    /// Set from each snapshot and read by RefreshHeaderBadges to decide whether the live badge
    /// shows.
    /// </summary>
    private bool _isConnected;
    /// <summary>
    /// Content scale, width and height captured when an edit-mode resize starts. A start width
    /// above 1 marks a resize in progress, which suspends automatic height fitting; ResizeCompleted
    /// sets it back to 0.
    /// </summary>
    private double _contentResizeStartScale = 1;
    private double _contentResizeStartWidth;
    private double _contentResizeStartHeight;
    /// <summary>
    /// Theme font scale clamped to 0.5–2.5. The scale actually applied is this value times the
    /// widget content scale.
    /// </summary>
    private double _baseFontScale = 1;
    /// <summary>
    /// -1 never matches a clamped scale, so the first ApplyFontScale call always sets the
    /// transform.
    /// </summary>
    private double _appliedFontScale = -1;
    /// <summary>
    /// Handles edit-mode resizing of the card and reports it through the three resize events wired
    /// in the constructor.
    /// </summary>
    private readonly VisionWindowShapeEditor _shapeEditor;
    /// <summary>
    /// Last widget and theme passed to ApplySettings. The resize handlers and TableRowGrid_Loaded
    /// read them and do nothing while the widget is still null.
    /// </summary>
    private VisionWidgetSettings? _currentWidget;
    private VisionThemeSettings? _currentTheme;
    /// <summary>
    /// Bound once as the ItemsSource and then edited in place by UpdateSnapshot, so row containers
    /// survive from one snapshot to the next.
    /// </summary>
    private readonly ObservableCollection<StandingsDisplayItem> _displayedItems = [];

    public StandingsOverlayWindow()
    {
        InitializeComponent();
        // The shape editor operates on this window's card and root grid; its resize events drive
        // the content scaling below.
        _shapeEditor = new VisionWindowShapeEditor(this, OverlayCard, RootContentGrid,
            VisionWidgetKind.Standings);
        _shapeEditor.ResizeStarted += ShapeEditor_ResizeStarted;
        _shapeEditor.ResizeChanged += ShapeEditor_ResizeChanged;
        _shapeEditor.ResizeCompleted += ShapeEditor_ResizeCompleted;
        // The native handle does not exist before SourceInitialized, so the extended style is
        // first applied then; SetEditMode reapplies it later.
        SourceInitialized += SourceInitializedHandler;
    }

    /// <summary>
    /// Applies theme and widget settings to the chrome, column widths and scale. Each optional
    /// column gets its clamped configured width, or 0 when hidden, and ApplyTableLayout then
    /// reorders them by the configured column order. Every brush falls back to the listed literal
    /// when the theme color does not parse.
    /// </summary>
    public void ApplySettings(VisionSettings settings)
    {
        var theme = settings.GetThemeForWidget(VisionWidgetKind.Standings);
        var widget = settings.GetWidget(VisionWidgetKind.Standings);
        _currentWidget = widget;
        _currentTheme = theme;
        VisionOverlayThemeResources.Apply(this, theme, widget);
        // In transparent mode the card, header, column header, footer and row backgrounds become
        // transparent and the border thickness drops to 0. The accent bar, edit badge and
        // player-row brushes still use theme colors.
        var transparent = widget.StandingsTransparentBackground;
        OverlayCard.Background = transparent ? Brushes.Transparent :
            CreateBrush(theme.BackgroundColor, "#E612151B", theme.Opacity);
        // Border brush at 35% of the color's alpha; an alpha of 255 becomes 89 once CreateBrush
        // truncates 89.25.
        OverlayCard.BorderBrush = CreateBrush(theme.MutedTextColor, "#594C5868", 0.35);
        OverlayCard.BorderThickness = widget.ShowBorder && !transparent ? new Thickness(theme.BorderThickness) : new Thickness(0);
        OverlayCard.CornerRadius = new CornerRadius(theme.CornerRadius);
        // Header height is 58 without a series label and 76 with one; UpdateSnapshot recomputes
        // the same value from the trimmed label on every snapshot.
        HeaderRow.Height = widget.ShowHeader
            ? new GridLength(string.IsNullOrWhiteSpace(widget.SeriesLabel) ? 58 : 76)
            : new GridLength(0);
        HeaderGrid.Background = transparent ? Brushes.Transparent : CreateBrush(theme.HeaderBackgroundColor, "#F5151920", theme.Opacity);
        ColumnHeaderGrid.Background = transparent ? Brushes.Transparent :
            CreateBrush(theme.HeaderBackgroundColor, "#E0101318", 0.78 * theme.Opacity);
        FooterGrid.Background = transparent ? Brushes.Transparent : CreateBrush(theme.FooterBackgroundColor, "#B91D222B", theme.Opacity);
        // All rows share one faint background brush through this resource key; transparent mode
        // replaces it with a transparent brush.
        Resources["StandingsRowBrush"] = transparent ? Brushes.Transparent :
            CreateBrush("#FFFFFFFF", "#FFFFFFFF", 0.047);
        // Logo width is clamped to 12–80 and the height keeps a 34:22 aspect, so a width of 34
        // gives a height of 22 and a width of 12 gives about 7.76.
        var carLogoWidth = Math.Clamp(widget.TableCarLogoSize, 12, 80);
        Resources["VisionCarLogoWidth"] = carLogoWidth;
        Resources["VisionCarLogoHeight"] = carLogoWidth * 22d / 34d;
        AccentBar.Background = CreateBrush(theme.AccentColor, "#FFFF3D2E");
        EditBadge.Background = CreateBrush(theme.AccentColor, "#FFFF3D2E", 0.8);
        // Player-row fill and border are resources built from the accent color at 18% and 55% of
        // its alpha, so row templates pick them up by key.
        Resources["PlayerRowBrush"] = CreateBrush(theme.AccentColor, "#2EFF3D2E", 0.18);
        Resources["PlayerRowBorderBrush"] = CreateBrush(theme.AccentColor, "#88FF3D2E", 0.55);
        // These named header widths give each column a default. ApplyTableLayout below reassigns
        // ColumnDefinitions by index from the configured order, so for every index that order
        // covers, the final width comes from GetColumnWidth.
        PositionHeaderColumn.Width = widget.ShowPositionColumn
            ? new GridLength(Math.Clamp(widget.StandingsPositionColumnWidth, 30, 140))
            : new GridLength(0);
        CarHeaderColumn.Width = widget.ShowCarNumber
            ? new GridLength(Math.Clamp(widget.StandingsCarColumnWidth, 35, 160))
            : new GridLength(0);
        DriverHeaderColumn.Width = new GridLength(Math.Clamp(widget.StandingsDriverColumnWidth, 80, 600));
        CountryHeaderColumn.Width = widget.ShowCountryFlag
            ? new GridLength(Math.Clamp(widget.TableCountryColumnWidth, 24, 120))
            : new GridLength(0);
        CarLogoHeaderColumn.Width = widget.ShowCarModel
            ? new GridLength(Math.Clamp(widget.TableCarLogoColumnWidth, 32, 160))
            : new GridLength(0);
        SafetyRatingHeaderColumn.Width = widget.ShowSafetyRating
            ? new GridLength(Math.Clamp(widget.TableSafetyRatingColumnWidth, 38, 160))
            : new GridLength(0);
        PenaltyHeaderColumn.Width = widget.ShowPenaltyStatus
            ? new GridLength(Math.Clamp(widget.TablePenaltyColumnWidth, 20, 180))
            : new GridLength(0);
        // The iRating column has its own minimum that depends on whether the full rating is shown;
        // see ResolveIRatingWidth.
        IRatingHeaderColumn.Width = widget.ShowIrating
            ? new GridLength(ResolveIRatingWidth(widget))
            : new GridLength(0);
        IRatingGainHeaderColumn.Width = widget.ShowIRatingGain
            ? new GridLength(Math.Clamp(widget.IRatingGainColumnWidth, 28, 120))
            : new GridLength(0);
        FastestHeaderColumn.Width = widget.ShowFastestLapColumn
            ? new GridLength(Math.Clamp(widget.StandingsFastestColumnWidth, 55, 200))
            : new GridLength(0);
        LastHeaderColumn.Width = widget.ShowLastLapColumn
            ? new GridLength(Math.Clamp(widget.StandingsLastColumnWidth, 55, 200))
            : new GridLength(0);
        AverageHeaderColumn.Width = widget.ShowAverageLapColumn
            ? new GridLength(Math.Clamp(widget.StandingsAverageLapColumnWidth, 55, 200))
            : new GridLength(0);
        // A window of 0 or less labels the column as an average over all laps; otherwise the label
        // carries the lap count, so a window of 5 gives "AVG 5".
        AverageHeaderText.Text = widget.StandingsAverageLapWindow <= 0
            ? "AVG ALL"
            : $"AVG {widget.StandingsAverageLapWindow}";
        GapHeaderColumn.Width = widget.ShowGapColumn
            ? new GridLength(Math.Clamp(widget.StandingsGapColumnWidth, 45, 200))
            : new GridLength(0);

        // Header cells use isRow false, so the position and gap columns keep their full widths.
        // Row grids get the narrower row widths when they load.
        ApplyTableLayout(ColumnHeaderGrid, widget, isRow: false);
        // Existing row containers are regenerated so their grids load again with the new layout.
        if (_displayedItems.Count > 0)
        {
            StandingsRowsControl.Items.Refresh();
        }
        // Nur neu zuweisen, wenn nötig.
        if (!FontFamily.Source.Equals(theme.FontFamily, StringComparison.OrdinalIgnoreCase))
        {
            FontFamily = VisionFontCatalog.Create(theme.FontFamily);
        }
        // The applied scale is base font scale times content scale, e.g. 1.2 × 1.5 = 1.8, and
        // ApplyFontScale clamps the product again to 0.5–2.5.
        _baseFontScale = Math.Clamp(theme.FontScale, 0.5, 2.5);
        ApplyFontScale(_baseFontScale * GetContentScale(widget));
        // The shape editor gets the same border thickness as the card: 0 when the border is hidden
        // or the background is transparent.
        _shapeEditor.Apply(widget, OverlayCard.BorderBrush, widget.ShowBorder && !transparent ? theme.BorderThickness : 0, AccentBar.Background);

        Opacity = 1;
    }

    /// <summary>
    /// Skaliert die gesamte Overlay-Darstellung (Schrift + Abstände).
    /// </summary>
    private void ApplyFontScale(double scale)
    {
        // Changes under 0.001 are skipped, so repeated calls during a resize drag do not replace
        // the LayoutTransform and relayout the grid each time.
        scale = Math.Clamp(scale, 0.5, 2.5);
        if (Math.Abs(_appliedFontScale - scale) < 0.001)
        {
            return;
        }

        _appliedFontScale = scale;
        // A LayoutTransform, unlike a RenderTransform, takes part in layout, so the scaled content
        // claims its scaled size within the window.
        RootContentGrid.LayoutTransform = new ScaleTransform(scale, scale);
    }

    /// <summary>
    /// Edit mode shows the edit badge instead of the live badge, and removes the click-through and
    /// no-activate styles so the card can be dragged and resized.
    /// </summary>
    public void SetEditMode(bool enabled)
    {
        _isEditMode = enabled;
        _shapeEditor.SetEditMode(enabled);
        RefreshHeaderBadges();
        ApplyExtendedWindowStyle();
    }

    public void SetHostApplicationActive(bool isActive)
    {
        // The overlay stays topmost only while the host application is not the active one.
        Topmost = !isActive;
    }

    /// <summary>
    /// Turns a snapshot into header text, footer text and display items. A disconnected or empty
    /// snapshot shows a message instead of rows. Otherwise items are built per class or as a flat
    /// list and merged into _displayedItems by index, and then the window height is fitted to them.
    /// </summary>
    public void UpdateSnapshot(StandingsSnapshot snapshot, VisionSettings settings,
        VisionSessionInfo sessionInfo)
    {
        _isConnected = snapshot.IsConnected;
        RefreshHeaderBadges();
        var widget = settings.GetWidget(VisionWidgetKind.Standings);
        // The header formatter also receives every entry's iRating. An empty result falls back to
        // a fixed live label when connected.
        var connectionDetails = VisionOverlayInfoFormatter.Format(widget.HeaderInfoFields, widget.HeaderInfoIconFields, widget.HeaderInfoOrder, sessionInfo,
            snapshot.Entries.Select(entry => entry.IRating));

        SessionHeadingText.Text = VisionSessionHeading.Format(sessionInfo.SessionType, snapshot.IsConnected);
        var series = (widget.SeriesLabel ?? string.Empty).Trim();
        SeriesText.Text = series;
        SeriesText.Visibility = string.IsNullOrEmpty(series) ? Visibility.Collapsed : Visibility.Visible;
        // Same 58/76 rule as ApplySettings, here decided by whether the trimmed label is
        // non-empty.
        HeaderRow.Height = new GridLength(widget.ShowHeader ? (SeriesText.Visibility == Visibility.Visible ? 76 : 58) : 0);
        ConnectionText.Text = snapshot.IsConnected
            ? (string.IsNullOrEmpty(connectionDetails) ? "iRacing · Live" : connectionDetails)
            : L("Warte auf iRacing …", "Waiting for iRacing …");
        // The footer only shows while connected. An empty result collapses the footer and sets its
        // row to 0, so the height sum in ResizeHeightToRows, which checks the footer's visibility,
        // leaves out its 24 units.
        var footerDetails = snapshot.IsConnected ? VisionOverlayInfoFormatter.Format(widget.FooterInfoFields, widget.FooterInfoIconFields, widget.FooterInfoOrder, sessionInfo,
            snapshot.Entries.Select(entry => entry.IRating)) : string.Empty;
        FooterInfoText.Text = footerDetails;
        FooterGrid.Visibility = string.IsNullOrEmpty(footerDetails) ? Visibility.Collapsed : Visibility.Visible;
        FooterRow.Height = string.IsNullOrEmpty(footerDetails) ? new GridLength(0) : new GridLength(24);

        // When the rows are hidden, the existing items stay in the collection. The height falls
        // back to the manual height, or MinHeight, unless a resize drag is in progress.
        if (!snapshot.IsConnected || snapshot.Entries.Count == 0)
        {
            StandingsRowsControl.Visibility = Visibility.Collapsed;
            EmptyStateText.Visibility = Visibility.Visible;
            EmptyStateText.Text = snapshot.IsConnected
                ? L("Warte auf Standings …", "Waiting for standings …")
                : L("Starte eine iRacing-Session", "Start an iRacing session");
            if (_contentResizeStartWidth <= 1)
            {
                Height = ResolveManualHeight(widget) ?? MinHeight;
            }
            return;
        }

        // Fastest lap of the session over entries with a positive best lap; 0 when none has one,
        // which turns off the fastest-lap highlight in Create. For example, best laps of 0, 92.3
        // and 91.8 give 91.8.
        var sessionBestLap = snapshot.Entries
            .Where(entry => entry.BestLapTimeSeconds > 0)
            .Select(entry => entry.BestLapTimeSeconds)
            .DefaultIfEmpty(0)
            .Min();
        // One brush for all alternating rows, with its opacity multiplier clamped to 0–1.
        var alternatingBrush = CreateBrush(widget.AlternatingRowColor, "#FFFFFFFF",
            Math.Clamp(widget.AlternatingRowOpacity, 0, 1));
        var standingsTheme = settings.GetThemeForWidget(VisionWidgetKind.Standings);
        var displayItems = new List<StandingsDisplayItem>();
        // Multiclass builds one header item per class, followed by that class's entries. GroupBy
        // keeps first-appearance order, so classes appear in the order their first entry appears
        // in the snapshot. Blank class names are grouped under a localized unknown-class label.
        if (snapshot.IsMulticlass)
        {
            var colors = GetClassColors(widget.StandingsClassColors);
            var classGroups = snapshot.Entries.GroupBy(entry =>
                new { entry.CarClassId, Name = string.IsNullOrWhiteSpace(entry.CarClassName) ? L("Unbekannte Klasse", "Unknown class") : entry.CarClassName });
            var groupIndex = 0;
            var rowIndex = 0;
            foreach (var group in classGroups)
            {
                // GetClassColors always returns six colors, so a seventh class reuses the first
                // color (index 6 % 6 = 0).
                var color = colors[groupIndex % colors.Length];
                // The car count comes from the snapshot's per-class count when it has the class
                // id, otherwise from the number of entries in the group.
                displayItems.Add(StandingsDisplayItem.CreateHeader(group.Key.Name,
                    snapshot.ClassCarCounts.GetValueOrDefault(group.Key.CarClassId, group.Count()), color));

                foreach (var entry in group)
                {
                    // rowIndex keeps counting across classes and skips headers, so striping
                    // continues across groups. A positive class position replaces the overall
                    // position shown.
                    displayItems.Add(StandingsDisplayItem.CreateRow(StandingsRowViewModel.Create(entry, standingsTheme, sessionBestLap, widget, snapshot.IsTeamRace, rowIndex++, alternatingBrush, color, entry.ClassPosition > 0 ? entry.ClassPosition : null)));
                }
                groupIndex++;
            }
        }
        else
        {
            // Single class: the entry's index alone drives striping, and the overall position is
            // shown.
            displayItems.AddRange(snapshot.Entries.Select((entry, index) =>
                StandingsDisplayItem.CreateRow(StandingsRowViewModel.Create(entry, standingsTheme,
                    sessionBestLap, widget, snapshot.IsTeamRace, index, alternatingBrush))));
        }

        // Assigned once; later snapshots only edit the same collection, so the bound row
        // containers are reused.
        if (!ReferenceEquals(StandingsRowsControl.ItemsSource, _displayedItems))
        {
            StandingsRowsControl.ItemsSource = _displayedItems;
        }

        // Merge by index. A row that stays a row with the same height keeps its view model and
        // only raises notifications for values that differ. Anything else is replaced only when
        // the record differs. Headers rebuilt with the same name, count and color compare equal
        // because CreateBrush returns the cached brush, so they are not replaced either.
        for (var index = 0; index < displayItems.Count; index++)
        {
            var next = displayItems[index];
            if (index >= _displayedItems.Count)
            {
                // Positions beyond the current count are appended.
                _displayedItems.Add(next);
                continue;
            }

            var current = _displayedItems[index];
            if (current.Row is { } currentRow &&
                next.Row is { } nextRow &&
                current.Height == next.Height)
            {
                currentRow.UpdateFrom(nextRow);
            }
            else if (!Equals(current, next))
            {
                _displayedItems[index] = next;
            }
        }

        // Trailing items left over from a longer previous list are removed from the end, one at a
        // time.
        while (_displayedItems.Count > displayItems.Count)
            _displayedItems.RemoveAt(_displayedItems.Count - 1);

        EmptyStateText.Visibility = Visibility.Collapsed;
        StandingsRowsControl.Visibility = Visibility.Visible;
        ResizeHeightToRows(displayItems, widget, standingsTheme);
    }

    /// <summary>
    /// Returns the English text only when the current language is exactly "en"; any other value
    /// gets the German text.
    /// </summary>
    private static string L(string german, string english)
        => LocalizationService.CurrentLanguage == "en" ? english : german;

    /// <summary>
    /// Fits the window height to its content unless a resize drag is in progress or a manual height
    /// is set. Height = header (0, 58 or 76) + 27 + footer (0 or 24) + sum of item heights + 2,
    /// times the content scale. For example, header 58, no footer, one class header of 30 and ten
    /// rows of 24 give 58 + 27 + 30 + 240 + 2 = 357, which is 428.4 at scale 1.2.
    /// </summary>
    private void ResizeHeightToRows(IReadOnlyCollection<StandingsDisplayItem> displayItems, VisionWidgetSettings widget,
        VisionThemeSettings theme)
    {
        if (_contentResizeStartWidth > 1)
        {
            return;
        }

        if (ResolveManualHeight(widget) is { } manual)
        {
            Height = manual;
            return;
        }

        var baseHeight = (widget.ShowHeader ? string.IsNullOrWhiteSpace(widget.SeriesLabel) ? 58 : 76 : 0) + 27 +
                         (FooterGrid.Visibility == Visibility.Visible ? 24 : 0) +
                         displayItems.Sum(item => item.Height) + 2;
        // Using the larger of the two bounds keeps Math.Clamp valid when MinHeight exceeds the
        // virtual screen height, since Clamp throws when its minimum is above its maximum.
        Height = Math.Clamp(baseHeight * GetContentScale(widget), MinHeight,
            Math.Max(MinHeight, SystemParameters.VirtualScreenHeight));
    }

    /// <summary>
    /// A stored manual height counts only when it is finite, and it is clamped between MinHeight
    /// and 4320. A null or non-finite value means automatic height.
    /// </summary>
    private double? ResolveManualHeight(VisionWidgetSettings widget)
    {
        return widget.StandingsManualHeight is { } height && double.IsFinite(height)
            ? Math.Clamp(height, MinHeight, 4320)
            : null;
    }

    /// <summary>
    /// Content scale is clamped to 0.35–2.5 wherever it is read or written in this window.
    /// </summary>
    private static double GetContentScale(VisionWidgetSettings widget)
    {
        return Math.Clamp(widget.StandingsContentScale, 0.35, 2.5);
    }

    /// <summary>
    /// Records the start size and scale only in edit mode with settings loaded. Sizes below 1 are
    /// raised to 1, which the other handlers treat as no resize in progress.
    /// </summary>
    private void ShapeEditor_ResizeStarted(double width, double height)
    {
        if (!_isEditMode || _currentWidget is null) return;
        _contentResizeStartWidth = Math.Max(1, width);
        _contentResizeStartHeight = Math.Max(1, height);
        _contentResizeStartScale = GetContentScale(_currentWidget);
    }

    private void ShapeEditor_ResizeChanged(double width, double height)
    {
        if (!_isEditMode || _currentWidget is null || _contentResizeStartWidth <= 1) return;
        // Width drives the scale in proportion to the start values: start scale 1.0 and width 400
        // dragged to 500 gives 1.25, clamped to 0.35–2.5. The value is written into the stored
        // widget settings.
        _currentWidget.StandingsContentScale = Math.Clamp(_contentResizeStartScale * width / _contentResizeStartWidth, 0.35, 2.5);
        // Only a height change of more than half a unit stores a manual height, so a purely
        // horizontal drag leaves the height setting alone.
        if (Math.Abs(height - _contentResizeStartHeight) > 0.5)
        {
            _currentWidget.StandingsManualHeight = Math.Clamp(height, MinHeight, 4320);
        }

        if (ResolveManualHeight(_currentWidget) is { } manual) Height = manual;

        // Reapplies the font transform so the content follows the new scale while dragging.
        ApplyFontScale(_baseFontScale * GetContentScale(_currentWidget));
        if (_currentTheme is not null && _displayedItems.Count > 0)
        {
            ResizeHeightToRows(_displayedItems, _currentWidget, _currentTheme);
        }
    }

    private void ShapeEditor_ResizeCompleted()
    {
        // The start width is cleared before refitting because ResizeHeightToRows returns early
        // while it is above 1. The final height then comes from the manual height if one was
        // stored, otherwise from the rows.
        _contentResizeStartWidth = 0;
        if (_currentWidget is not null && _currentTheme is not null && _displayedItems.Count > 0)
        {
            ResizeHeightToRows(_displayedItems, _currentWidget, _currentTheme);
        }
        BoundsChanged?.Invoke();
    }

    /// <summary>
    /// Exactly one badge or neither is visible: the edit badge in edit mode, or the live badge only
    /// when connected outside edit mode.
    /// </summary>
    private void RefreshHeaderBadges()
    {
        EditBadge.Visibility = _isEditMode ? Visibility.Visible : Visibility.Collapsed;
        LiveBadge.Visibility = !_isEditMode && _isConnected ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SourceInitializedHandler(object? sender, EventArgs e)
    {
        ApplyExtendedWindowStyle();
    }

    /// <summary>
    /// Reads the current extended style and adds or removes single bits, so other style bits are
    /// kept. The tool-window bit is always added. Edit mode clears click-through and no-activate so
    /// the card receives mouse input; otherwise both are set, so clicks pass through and clicking
    /// does not activate the overlay.
    /// </summary>
    private void ApplyExtendedWindowStyle()
    {
        var handle = new WindowInteropHelper(this).Handle;
        // Before the native window exists the handle is zero and nothing is done;
        // SourceInitializedHandler applies the style once it exists.
        if (handle == IntPtr.Zero)
        {
            return;
        }

        var style = GetWindowLongPtr(handle, GwlExStyle).ToInt64();
        style |= WsExToolWindow;

        if (_isEditMode)
        {
            style &= ~WsExTransparent;
            style &= ~WsExNoActivate;
        }
        else
        {
            style |= WsExTransparent;
            style |= WsExNoActivate;
        }

        SetWindowLongPtr(handle, GwlExStyle, new IntPtr(style));
    }

    /// <summary>
    /// Dragging works only in edit mode. DragMove returns when the button is released, so
    /// BoundsChanged reports the final position.
    /// </summary>
    private void OverlayCard_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!_isEditMode || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
        DragMove();
        BoundsChanged?.Invoke();
    }

    /// <summary>
    /// Detaches this window's handlers from the shape editor and disposes the editor.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        SourceInitialized -= SourceInitializedHandler;
        _shapeEditor.ResizeStarted -= ShapeEditor_ResizeStarted;
        _shapeEditor.ResizeChanged -= ShapeEditor_ResizeChanged;
        _shapeEditor.ResizeCompleted -= ShapeEditor_ResizeCompleted;
        _shapeEditor.Dispose();
        base.OnClosed(e);
    }

    /// <summary>
    /// Parses value, or the fallback when parsing value throws, scales the alpha by
    /// opacityMultiplier and returns a frozen brush cached per argument triple. A failure to parse
    /// the fallback is not caught, so fallbacks must be valid color strings.
    /// </summary>
    private static SolidColorBrush CreateBrush(string? value, string fallback,
        double opacityMultiplier = 1)
    {
        // "R" formats the double so it round-trips, so multipliers that differ only in late digits
        // still get separate keys.
        var cacheKey = $"{value}|{fallback}|{opacityMultiplier:R}";
        // The lock is released while the brush is built, so two callers can both miss and build
        // one. The later write replaces the earlier entry, and both brushes carry the same color.
        lock (BrushCache)
        {
            if (BrushCache.TryGetValue(cacheKey, out var cached)) return cached;
        }

        Color color;
        try
        {
            color = (Color)ColorConverter.ConvertFromString(value)!;
        }
        catch
        {
            color = (Color)ColorConverter.ConvertFromString(fallback)!;
        }

        // Alpha is scaled, clamped to 0–255 and truncated: an alpha of 255 × 0.047 = 11.985
        // becomes 11.
        color.A = (byte)Math.Clamp(color.A * opacityMultiplier, 0, 255);
        var brush = new SolidColorBrush(color);
        // Frozen brushes are read-only and can be shared across elements and threads, which the
        // shared cache relies on.
        brush.Freeze();
        lock (BrushCache) BrushCache[cacheKey] = brush;
        return brush;
    }

    /// <summary>
    /// Takes the configured width but never less than 48 when the full iRating is shown, or 20
    /// otherwise, then clamps to 20–180. For example, configured 30 with the full iRating gives 48,
    /// and configured 200 gives 180.
    /// </summary>
    private static double ResolveIRatingWidth(VisionWidgetSettings widget)
    {
        var automaticWidth = widget.ShowFullIRating ? 48d : 20d;
        return Math.Clamp(Math.Max(widget.StandingsIRatingColumnWidth, automaticWidth), 20, 180);
    }

    /// <summary>
    /// Each row template's grid calls this when it loads, so rows pick up the current column order
    /// and widths. Before ApplySettings has stored a widget it does nothing.
    /// </summary>
    private void TableRowGrid_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is Grid grid && _currentWidget is not null)
        {
            ApplyTableLayout(grid, _currentWidget, isRow: true);
        }
    }

    /// <summary>
    /// Sets the width of each grid column from the configured order, up to the smaller of the key
    /// and column counts. It then moves every child whose Tag is a string column key into that
    /// key's index. Children without a string Tag, or with a key missing from the order (IndexOf
    /// gives -1), keep their column.
    /// </summary>
    private static void ApplyTableLayout(Grid grid, VisionWidgetSettings widget, bool isRow)
    {
        var keys = VisionTableColumnLayout.GetOrderedColumns(VisionWidgetKind.Standings, widget.TableColumnOrder);
        for (var index = 0; index < keys.Count && index < grid.ColumnDefinitions.Count; index++)
        {
            grid.ColumnDefinitions[index].Width = new GridLength(GetColumnWidth(keys[index], widget, isRow));
        }

        foreach (var element in grid.Children.OfType<FrameworkElement>())
        {
            if (element.Tag is not string key) continue;
            var columnIndex = keys.ToList().IndexOf(key);
            if (columnIndex >= 0)
            {
                Grid.SetColumn(element, columnIndex);
            }
        }
    }

    /// <summary>
    /// Width for one column key; 0 when the column is hidden or the key is unknown. Rows and
    /// headers differ only in the position and gap columns: a position width of 40 gives 40 for the
    /// header and 32 for rows, and a gap width of 50 gives 50 and 44. The row minimums are 22 and
    /// 39 instead of 30 and 45.
    /// </summary>
    private static double GetColumnWidth(string key, VisionWidgetSettings widget, bool isRow)
    {
        return key switch
        {
            "Position" => widget.ShowPositionColumn
                ? Math.Clamp(widget.StandingsPositionColumnWidth - (isRow ? 8 : 0), isRow ? 22 : 30, 140)
                : 0,
            "CarNumber" => widget.ShowCarNumber ? Math.Clamp(widget.StandingsCarColumnWidth, 35, 160) : 0,
            "Driver" => Math.Clamp(widget.StandingsDriverColumnWidth, 80, 600),
            "Country" => widget.ShowCountryFlag ? Math.Clamp(widget.TableCountryColumnWidth, 24, 120) : 0,
            "CarLogo" => widget.ShowCarModel ? Math.Clamp(widget.TableCarLogoColumnWidth, 32, 160) : 0,
            "SafetyRating" => widget.ShowSafetyRating ? Math.Clamp(widget.TableSafetyRatingColumnWidth, 38, 160) : 0,
            "Penalty" => widget.ShowPenaltyStatus ? Math.Clamp(widget.TablePenaltyColumnWidth, 20, 180) : 0,
            "IRating" => widget.ShowIrating ? ResolveIRatingWidth(widget) : 0,
            "IRatingGain" => widget.ShowIRatingGain ? Math.Clamp(widget.IRatingGainColumnWidth, 28, 120) : 0,
            "FastestLap" => widget.ShowFastestLapColumn ? Math.Clamp(widget.StandingsFastestColumnWidth, 55, 200) : 0,
            "LastLap" => widget.ShowLastLapColumn ? Math.Clamp(widget.StandingsLastColumnWidth, 55, 200) : 0,
            "AverageLap" => widget.ShowAverageLapColumn ? Math.Clamp(widget.StandingsAverageLapColumnWidth, 55, 200) : 0,
            "Gap" => widget.ShowGapColumn
                ? Math.Clamp(widget.StandingsGapColumnWidth - (isRow ? 6 : 0), isRow ? 39 : 45, 200)
                : 0,
            _ => 0
        };
    }

    /// <summary>
    /// Always returns six colors. Configured entries are split on commas, trimmed, and stripped of
    /// blanks; they replace the defaults by position, and extras past six are ignored. For example,
    /// "a, ,b" yields a, b and then the last four defaults. Entries are not validated here; parsing
    /// happens in ParseClassColor and CreateBrush.
    /// </summary>
    private static string[] GetClassColors(string? serialized)
    {
        string[] defaults = ["#FFFF3D2E", "#FF00D084", "#FF1E88FF", "#FFFFC400", "#FFB15CFF", "#FF00CDEB"];
        string[] configured = (serialized ?? string.Empty).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        return [.. Enumerable.Range(0, defaults.Length).Select(index => index < configured.Length ? configured[index] : defaults[index])];
    }

    /// <summary>
    /// A 64-bit process uses the pointer-sized call; a 32-bit process widens the result of the
    /// 32-bit call into a pointer value.
    /// </summary>
    private static nint GetWindowLongPtr(nint handle, int index)
    {
        return IntPtr.Size == 8
            ? GetWindowLongPtr64(handle, index)
            : new IntPtr(GetWindowLong32(handle, index));
    }

    /// <summary>
    /// On 32-bit the style is narrowed with ToInt32 before the 32-bit call.
    /// </summary>
    private static nint SetWindowLongPtr(nint handle, int index, nint newStyle)
    {
        return IntPtr.Size == 8
            ? SetWindowLongPtr64(handle, index, newStyle)
            : new IntPtr(SetWindowLong32(handle, index, newStyle.ToInt32()));
    }
    /// <summary>
    /// Bindable values for one standings row. Properties can only be set inside the class.
    /// UpdateFrom copies values from a freshly built model and raises PropertyChanged only for
    /// those that differ, so a reused row refreshes just the changed bindings.
    /// </summary>
    private sealed class StandingsRowViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Takes every value positionally; Create passes them in this exact order, so both lists
        /// must stay aligned.
        /// </summary>
        public StandingsRowViewModel(
            string PositionText, string ClassPositionText, string CarNumber, string DriverName,
            ImageSource? CountryFlagSource, string? CarModelText, string? CarLogoText, string? CarLogoSource, string SafetyRatingText,
            string? PenaltyText, string IRatingText, string IRatingGainText, string BestLapText, string LastLapText, string AverageLapText, string GapText,
            Brush ClassBrush, Brush ClassTextBrush, Brush BestLapBrush, Brush GapBrush,
            Brush LicenseBrush, Brush CarLogoBrush, Brush IRatingBackgroundBrush, Brush IRatingForegroundBrush, Brush IRatingGainBrush,
            Visibility CountryVisibility, Visibility CarModelVisibility, Visibility SafetyRatingVisibility, Visibility PenaltyVisibility,
            Visibility IRatingVisibility, Visibility IRatingGainVisibility, string PitStatusText, Visibility PitVisibility,
            bool IsPlayer,
            bool IsAlternatingHighlighted, Brush AlternatingRowBrush,
            GridLength PositionColumnWidth, GridLength CarColumnWidth, GridLength DriverColumnWidth,
            GridLength CountryColumnWidth, GridLength CarLogoColumnWidth, GridLength SafetyRatingColumnWidth, GridLength PenaltyColumnWidth,
            GridLength IRatingColumnWidth, GridLength IRatingGainColumnWidth,
            GridLength FastestColumnWidth, GridLength LastColumnWidth, GridLength AverageColumnWidth, GridLength GapColumnWidth,
            double RowHeight)
        {
            this.PositionText = PositionText;
            this.ClassPositionText = ClassPositionText;
            this.CarNumber = CarNumber;
            this.DriverName = DriverName;
            this.CountryFlagSource = CountryFlagSource;
            this.CarModelText = CarModelText;
            this.CarLogoText = CarLogoText;
            this.CarLogoSource = CarLogoSource;
            this.SafetyRatingText = SafetyRatingText;
            this.PenaltyText = PenaltyText;
            this.IRatingText = IRatingText;
            this.IRatingGainText = IRatingGainText;
            this.BestLapText = BestLapText;
            this.LastLapText = LastLapText;
            this.AverageLapText = AverageLapText;
            this.GapText = GapText;
            this.ClassBrush = ClassBrush;
            this.ClassTextBrush = ClassTextBrush;
            this.BestLapBrush = BestLapBrush;
            this.GapBrush = GapBrush;
            this.LicenseBrush = LicenseBrush;
            this.CarLogoBrush = CarLogoBrush;
            this.IRatingBackgroundBrush = IRatingBackgroundBrush;
            this.IRatingForegroundBrush = IRatingForegroundBrush;
            this.IRatingGainBrush = IRatingGainBrush;
            this.CountryVisibility = CountryVisibility;
            this.CarModelVisibility = CarModelVisibility;
            this.SafetyRatingVisibility = SafetyRatingVisibility;
            this.PenaltyVisibility = PenaltyVisibility;
            this.IRatingVisibility = IRatingVisibility;
            this.IRatingGainVisibility = IRatingGainVisibility;
            this.PitStatusText = PitStatusText;
            this.PitVisibility = PitVisibility;
            this.IsPlayer = IsPlayer;
            this.IsAlternatingHighlighted = IsAlternatingHighlighted;
            this.AlternatingRowBrush = AlternatingRowBrush;
            this.PositionColumnWidth = PositionColumnWidth;
            this.CarColumnWidth = CarColumnWidth;
            this.DriverColumnWidth = DriverColumnWidth;
            this.CountryColumnWidth = CountryColumnWidth;
            this.CarLogoColumnWidth = CarLogoColumnWidth;
            this.SafetyRatingColumnWidth = SafetyRatingColumnWidth;
            this.PenaltyColumnWidth = PenaltyColumnWidth;
            this.IRatingColumnWidth = IRatingColumnWidth;
            this.IRatingGainColumnWidth = IRatingGainColumnWidth;
            this.FastestColumnWidth = FastestColumnWidth;
            this.LastColumnWidth = LastColumnWidth;
            this.AverageColumnWidth = AverageColumnWidth;
            this.GapColumnWidth = GapColumnWidth;
            this.RowHeight = RowHeight;
        }

        /// <summary>
        /// Event arguments are created once per property and reused for every notification instead
        /// of allocating one per change.
        /// </summary>
        private static readonly PropertyChangedEventArgs ChangedPositionText = new(nameof(PositionText));
        private static readonly PropertyChangedEventArgs ChangedClassPositionText = new(nameof(ClassPositionText));
        private static readonly PropertyChangedEventArgs ChangedCarNumber = new(nameof(CarNumber));
        private static readonly PropertyChangedEventArgs ChangedDriverName = new(nameof(DriverName));
        private static readonly PropertyChangedEventArgs ChangedCountryFlagSource = new(nameof(CountryFlagSource));
        private static readonly PropertyChangedEventArgs ChangedCarModelText = new(nameof(CarModelText));
        private static readonly PropertyChangedEventArgs ChangedCarLogoText = new(nameof(CarLogoText));
        private static readonly PropertyChangedEventArgs ChangedCarLogoSource = new(nameof(CarLogoSource));
        private static readonly PropertyChangedEventArgs ChangedSafetyRatingText = new(nameof(SafetyRatingText));
        private static readonly PropertyChangedEventArgs ChangedPenaltyText = new(nameof(PenaltyText));
        private static readonly PropertyChangedEventArgs ChangedIRatingText = new(nameof(IRatingText));
        private static readonly PropertyChangedEventArgs ChangedIRatingGainText = new(nameof(IRatingGainText));
        private static readonly PropertyChangedEventArgs ChangedBestLapText = new(nameof(BestLapText));
        private static readonly PropertyChangedEventArgs ChangedLastLapText = new(nameof(LastLapText));
        private static readonly PropertyChangedEventArgs ChangedAverageLapText = new(nameof(AverageLapText));
        private static readonly PropertyChangedEventArgs ChangedGapText = new(nameof(GapText));
        private static readonly PropertyChangedEventArgs ChangedClassBrush = new(nameof(ClassBrush));
        private static readonly PropertyChangedEventArgs ChangedClassTextBrush = new(nameof(ClassTextBrush));
        private static readonly PropertyChangedEventArgs ChangedBestLapBrush = new(nameof(BestLapBrush));
        private static readonly PropertyChangedEventArgs ChangedGapBrush = new(nameof(GapBrush));
        private static readonly PropertyChangedEventArgs ChangedLicenseBrush = new(nameof(LicenseBrush));
        private static readonly PropertyChangedEventArgs ChangedCarLogoBrush = new(nameof(CarLogoBrush));
        private static readonly PropertyChangedEventArgs ChangedIRatingBackgroundBrush = new(nameof(IRatingBackgroundBrush));
        private static readonly PropertyChangedEventArgs ChangedIRatingForegroundBrush = new(nameof(IRatingForegroundBrush));
        private static readonly PropertyChangedEventArgs ChangedIRatingGainBrush = new(nameof(IRatingGainBrush));
        private static readonly PropertyChangedEventArgs ChangedCountryVisibility = new(nameof(CountryVisibility));
        private static readonly PropertyChangedEventArgs ChangedCarModelVisibility = new(nameof(CarModelVisibility));
        private static readonly PropertyChangedEventArgs ChangedSafetyRatingVisibility = new(nameof(SafetyRatingVisibility));
        private static readonly PropertyChangedEventArgs ChangedPenaltyVisibility = new(nameof(PenaltyVisibility));
        private static readonly PropertyChangedEventArgs ChangedIRatingVisibility = new(nameof(IRatingVisibility));
        private static readonly PropertyChangedEventArgs ChangedIRatingGainVisibility = new(nameof(IRatingGainVisibility));
        private static readonly PropertyChangedEventArgs ChangedPitStatusText = new(nameof(PitStatusText));
        private static readonly PropertyChangedEventArgs ChangedPitVisibility = new(nameof(PitVisibility));
        private static readonly PropertyChangedEventArgs ChangedIsPlayer = new(nameof(IsPlayer));
        private static readonly PropertyChangedEventArgs ChangedIsAlternatingHighlighted = new(nameof(IsAlternatingHighlighted));
        private static readonly PropertyChangedEventArgs ChangedAlternatingRowBrush = new(nameof(AlternatingRowBrush));
        private static readonly PropertyChangedEventArgs ChangedPositionColumnWidth = new(nameof(PositionColumnWidth));
        private static readonly PropertyChangedEventArgs ChangedCarColumnWidth = new(nameof(CarColumnWidth));
        private static readonly PropertyChangedEventArgs ChangedDriverColumnWidth = new(nameof(DriverColumnWidth));
        private static readonly PropertyChangedEventArgs ChangedCountryColumnWidth = new(nameof(CountryColumnWidth));
        private static readonly PropertyChangedEventArgs ChangedCarLogoColumnWidth = new(nameof(CarLogoColumnWidth));
        private static readonly PropertyChangedEventArgs ChangedSafetyRatingColumnWidth = new(nameof(SafetyRatingColumnWidth));
        private static readonly PropertyChangedEventArgs ChangedPenaltyColumnWidth = new(nameof(PenaltyColumnWidth));
        private static readonly PropertyChangedEventArgs ChangedIRatingColumnWidth = new(nameof(IRatingColumnWidth));
        private static readonly PropertyChangedEventArgs ChangedIRatingGainColumnWidth = new(nameof(IRatingGainColumnWidth));
        private static readonly PropertyChangedEventArgs ChangedFastestColumnWidth = new(nameof(FastestColumnWidth));
        private static readonly PropertyChangedEventArgs ChangedLastColumnWidth = new(nameof(LastColumnWidth));
        private static readonly PropertyChangedEventArgs ChangedAverageColumnWidth = new(nameof(AverageColumnWidth));
        private static readonly PropertyChangedEventArgs ChangedGapColumnWidth = new(nameof(GapColumnWidth));
        private static readonly PropertyChangedEventArgs ChangedRowHeight = new(nameof(RowHeight));

        public event PropertyChangedEventHandler? PropertyChanged;

        public string PositionText { get; private set; }
        public string ClassPositionText { get; private set; }
        public string CarNumber { get; private set; }
        public string DriverName { get; private set; }
        public ImageSource? CountryFlagSource { get; private set; }
        public string? CarModelText { get; private set; }
        public string? CarLogoText { get; private set; }
        public string? CarLogoSource { get; private set; }
        public string SafetyRatingText { get; private set; }
        public string? PenaltyText { get; private set; }
        public string IRatingText { get; private set; }
        public string IRatingGainText { get; private set; }
        public string BestLapText { get; private set; }
        public string LastLapText { get; private set; }
        public string AverageLapText { get; private set; }
        public string GapText { get; private set; }
        public Brush ClassBrush { get; private set; }
        public Brush ClassTextBrush { get; private set; }
        public Brush BestLapBrush { get; private set; }
        public Brush GapBrush { get; private set; }
        public Brush LicenseBrush { get; private set; }
        public Brush CarLogoBrush { get; private set; }
        public Brush IRatingBackgroundBrush { get; private set; }
        public Brush IRatingForegroundBrush { get; private set; }
        public Brush IRatingGainBrush { get; private set; }
        public Visibility CountryVisibility { get; private set; }
        public Visibility CarModelVisibility { get; private set; }
        public Visibility SafetyRatingVisibility { get; private set; }
        public Visibility PenaltyVisibility { get; private set; }
        public Visibility IRatingVisibility { get; private set; }
        public Visibility IRatingGainVisibility { get; private set; }
        public string PitStatusText { get; private set; }
        public Visibility PitVisibility { get; private set; }
        public bool IsPlayer { get; private set; }
        public bool IsAlternatingHighlighted { get; private set; }
        public Brush AlternatingRowBrush { get; private set; }
        public GridLength PositionColumnWidth { get; private set; }
        public GridLength CarColumnWidth { get; private set; }
        public GridLength DriverColumnWidth { get; private set; }
        public GridLength CountryColumnWidth { get; private set; }
        public GridLength CarLogoColumnWidth { get; private set; }
        public GridLength SafetyRatingColumnWidth { get; private set; }
        public GridLength PenaltyColumnWidth { get; private set; }
        public GridLength IRatingColumnWidth { get; private set; }
        public GridLength IRatingGainColumnWidth { get; private set; }
        public GridLength FastestColumnWidth { get; private set; }
        public GridLength LastColumnWidth { get; private set; }
        public GridLength AverageColumnWidth { get; private set; }
        public GridLength GapColumnWidth { get; private set; }
        public double RowHeight { get; private set; }

        /// <summary>
        /// Brushes are DependencyObjects and compare by reference. Because CreateBrush returns the
        /// cached instance for identical inputs, an unchanged color raises nothing. Flag images,
        /// widths and texts are compared by their types' default equality.
        /// </summary>
        public void UpdateFrom(StandingsRowViewModel next)
        {
            if (!EqualityComparer<string>.Default.Equals(PositionText, next.PositionText)) { PositionText = next.PositionText; PropertyChanged?.Invoke(this, ChangedPositionText); }
            if (!EqualityComparer<string>.Default.Equals(ClassPositionText, next.ClassPositionText)) { ClassPositionText = next.ClassPositionText; PropertyChanged?.Invoke(this, ChangedClassPositionText); }
            if (!EqualityComparer<string>.Default.Equals(CarNumber, next.CarNumber)) { CarNumber = next.CarNumber; PropertyChanged?.Invoke(this, ChangedCarNumber); }
            if (!EqualityComparer<string>.Default.Equals(DriverName, next.DriverName)) { DriverName = next.DriverName; PropertyChanged?.Invoke(this, ChangedDriverName); }
            if (!EqualityComparer<ImageSource?>.Default.Equals(CountryFlagSource, next.CountryFlagSource)) { CountryFlagSource = next.CountryFlagSource; PropertyChanged?.Invoke(this, ChangedCountryFlagSource); }
            if (!EqualityComparer<string?>.Default.Equals(CarModelText, next.CarModelText)) { CarModelText = next.CarModelText; PropertyChanged?.Invoke(this, ChangedCarModelText); }
            if (!EqualityComparer<string?>.Default.Equals(CarLogoText, next.CarLogoText)) { CarLogoText = next.CarLogoText; PropertyChanged?.Invoke(this, ChangedCarLogoText); }
            if (!EqualityComparer<string?>.Default.Equals(CarLogoSource, next.CarLogoSource)) { CarLogoSource = next.CarLogoSource; PropertyChanged?.Invoke(this, ChangedCarLogoSource); }
            if (!EqualityComparer<string>.Default.Equals(SafetyRatingText, next.SafetyRatingText)) { SafetyRatingText = next.SafetyRatingText; PropertyChanged?.Invoke(this, ChangedSafetyRatingText); }
            if (!EqualityComparer<string?>.Default.Equals(PenaltyText, next.PenaltyText)) { PenaltyText = next.PenaltyText; PropertyChanged?.Invoke(this, ChangedPenaltyText); }
            if (!EqualityComparer<string>.Default.Equals(IRatingText, next.IRatingText)) { IRatingText = next.IRatingText; PropertyChanged?.Invoke(this, ChangedIRatingText); }
            if (!EqualityComparer<string>.Default.Equals(IRatingGainText, next.IRatingGainText)) { IRatingGainText = next.IRatingGainText; PropertyChanged?.Invoke(this, ChangedIRatingGainText); }
            if (!EqualityComparer<string>.Default.Equals(BestLapText, next.BestLapText)) { BestLapText = next.BestLapText; PropertyChanged?.Invoke(this, ChangedBestLapText); }
            if (!EqualityComparer<string>.Default.Equals(LastLapText, next.LastLapText)) { LastLapText = next.LastLapText; PropertyChanged?.Invoke(this, ChangedLastLapText); }
            if (!EqualityComparer<string>.Default.Equals(AverageLapText, next.AverageLapText)) { AverageLapText = next.AverageLapText; PropertyChanged?.Invoke(this, ChangedAverageLapText); }
            if (!EqualityComparer<string>.Default.Equals(GapText, next.GapText)) { GapText = next.GapText; PropertyChanged?.Invoke(this, ChangedGapText); }
            if (!EqualityComparer<Brush>.Default.Equals(ClassBrush, next.ClassBrush)) { ClassBrush = next.ClassBrush; PropertyChanged?.Invoke(this, ChangedClassBrush); }
            if (!EqualityComparer<Brush>.Default.Equals(ClassTextBrush, next.ClassTextBrush)) { ClassTextBrush = next.ClassTextBrush; PropertyChanged?.Invoke(this, ChangedClassTextBrush); }
            if (!EqualityComparer<Brush>.Default.Equals(BestLapBrush, next.BestLapBrush)) { BestLapBrush = next.BestLapBrush; PropertyChanged?.Invoke(this, ChangedBestLapBrush); }
            if (!EqualityComparer<Brush>.Default.Equals(GapBrush, next.GapBrush)) { GapBrush = next.GapBrush; PropertyChanged?.Invoke(this, ChangedGapBrush); }
            if (!EqualityComparer<Brush>.Default.Equals(LicenseBrush, next.LicenseBrush)) { LicenseBrush = next.LicenseBrush; PropertyChanged?.Invoke(this, ChangedLicenseBrush); }
            if (!EqualityComparer<Brush>.Default.Equals(CarLogoBrush, next.CarLogoBrush)) { CarLogoBrush = next.CarLogoBrush; PropertyChanged?.Invoke(this, ChangedCarLogoBrush); }
            if (!EqualityComparer<Brush>.Default.Equals(IRatingBackgroundBrush, next.IRatingBackgroundBrush)) { IRatingBackgroundBrush = next.IRatingBackgroundBrush; PropertyChanged?.Invoke(this, ChangedIRatingBackgroundBrush); }
            if (!EqualityComparer<Brush>.Default.Equals(IRatingForegroundBrush, next.IRatingForegroundBrush)) { IRatingForegroundBrush = next.IRatingForegroundBrush; PropertyChanged?.Invoke(this, ChangedIRatingForegroundBrush); }
            if (!EqualityComparer<Brush>.Default.Equals(IRatingGainBrush, next.IRatingGainBrush)) { IRatingGainBrush = next.IRatingGainBrush; PropertyChanged?.Invoke(this, ChangedIRatingGainBrush); }
            if (!EqualityComparer<Visibility>.Default.Equals(CountryVisibility, next.CountryVisibility)) { CountryVisibility = next.CountryVisibility; PropertyChanged?.Invoke(this, ChangedCountryVisibility); }
            if (!EqualityComparer<Visibility>.Default.Equals(CarModelVisibility, next.CarModelVisibility)) { CarModelVisibility = next.CarModelVisibility; PropertyChanged?.Invoke(this, ChangedCarModelVisibility); }
            if (!EqualityComparer<Visibility>.Default.Equals(SafetyRatingVisibility, next.SafetyRatingVisibility)) { SafetyRatingVisibility = next.SafetyRatingVisibility; PropertyChanged?.Invoke(this, ChangedSafetyRatingVisibility); }
            if (!EqualityComparer<Visibility>.Default.Equals(PenaltyVisibility, next.PenaltyVisibility)) { PenaltyVisibility = next.PenaltyVisibility; PropertyChanged?.Invoke(this, ChangedPenaltyVisibility); }
            if (!EqualityComparer<Visibility>.Default.Equals(IRatingVisibility, next.IRatingVisibility)) { IRatingVisibility = next.IRatingVisibility; PropertyChanged?.Invoke(this, ChangedIRatingVisibility); }
            if (!EqualityComparer<Visibility>.Default.Equals(IRatingGainVisibility, next.IRatingGainVisibility)) { IRatingGainVisibility = next.IRatingGainVisibility; PropertyChanged?.Invoke(this, ChangedIRatingGainVisibility); }
            if (!EqualityComparer<string>.Default.Equals(PitStatusText, next.PitStatusText)) { PitStatusText = next.PitStatusText; PropertyChanged?.Invoke(this, ChangedPitStatusText); }
            if (!EqualityComparer<Visibility>.Default.Equals(PitVisibility, next.PitVisibility)) { PitVisibility = next.PitVisibility; PropertyChanged?.Invoke(this, ChangedPitVisibility); }
            if (!EqualityComparer<bool>.Default.Equals(IsPlayer, next.IsPlayer)) { IsPlayer = next.IsPlayer; PropertyChanged?.Invoke(this, ChangedIsPlayer); }
            if (!EqualityComparer<bool>.Default.Equals(IsAlternatingHighlighted, next.IsAlternatingHighlighted)) { IsAlternatingHighlighted = next.IsAlternatingHighlighted; PropertyChanged?.Invoke(this, ChangedIsAlternatingHighlighted); }
            if (!EqualityComparer<Brush>.Default.Equals(AlternatingRowBrush, next.AlternatingRowBrush)) { AlternatingRowBrush = next.AlternatingRowBrush; PropertyChanged?.Invoke(this, ChangedAlternatingRowBrush); }
            if (!EqualityComparer<GridLength>.Default.Equals(PositionColumnWidth, next.PositionColumnWidth)) { PositionColumnWidth = next.PositionColumnWidth; PropertyChanged?.Invoke(this, ChangedPositionColumnWidth); }
            if (!EqualityComparer<GridLength>.Default.Equals(CarColumnWidth, next.CarColumnWidth)) { CarColumnWidth = next.CarColumnWidth; PropertyChanged?.Invoke(this, ChangedCarColumnWidth); }
            if (!EqualityComparer<GridLength>.Default.Equals(DriverColumnWidth, next.DriverColumnWidth)) { DriverColumnWidth = next.DriverColumnWidth; PropertyChanged?.Invoke(this, ChangedDriverColumnWidth); }
            if (!EqualityComparer<GridLength>.Default.Equals(CountryColumnWidth, next.CountryColumnWidth)) { CountryColumnWidth = next.CountryColumnWidth; PropertyChanged?.Invoke(this, ChangedCountryColumnWidth); }
            if (!EqualityComparer<GridLength>.Default.Equals(CarLogoColumnWidth, next.CarLogoColumnWidth)) { CarLogoColumnWidth = next.CarLogoColumnWidth; PropertyChanged?.Invoke(this, ChangedCarLogoColumnWidth); }
            if (!EqualityComparer<GridLength>.Default.Equals(SafetyRatingColumnWidth, next.SafetyRatingColumnWidth)) { SafetyRatingColumnWidth = next.SafetyRatingColumnWidth; PropertyChanged?.Invoke(this, ChangedSafetyRatingColumnWidth); }
            if (!EqualityComparer<GridLength>.Default.Equals(PenaltyColumnWidth, next.PenaltyColumnWidth)) { PenaltyColumnWidth = next.PenaltyColumnWidth; PropertyChanged?.Invoke(this, ChangedPenaltyColumnWidth); }
            if (!EqualityComparer<GridLength>.Default.Equals(IRatingColumnWidth, next.IRatingColumnWidth)) { IRatingColumnWidth = next.IRatingColumnWidth; PropertyChanged?.Invoke(this, ChangedIRatingColumnWidth); }
            if (!EqualityComparer<GridLength>.Default.Equals(IRatingGainColumnWidth, next.IRatingGainColumnWidth)) { IRatingGainColumnWidth = next.IRatingGainColumnWidth; PropertyChanged?.Invoke(this, ChangedIRatingGainColumnWidth); }
            if (!EqualityComparer<GridLength>.Default.Equals(FastestColumnWidth, next.FastestColumnWidth)) { FastestColumnWidth = next.FastestColumnWidth; PropertyChanged?.Invoke(this, ChangedFastestColumnWidth); }
            if (!EqualityComparer<GridLength>.Default.Equals(LastColumnWidth, next.LastColumnWidth)) { LastColumnWidth = next.LastColumnWidth; PropertyChanged?.Invoke(this, ChangedLastColumnWidth); }
            if (!EqualityComparer<GridLength>.Default.Equals(AverageColumnWidth, next.AverageColumnWidth)) { AverageColumnWidth = next.AverageColumnWidth; PropertyChanged?.Invoke(this, ChangedAverageColumnWidth); }
            if (!EqualityComparer<GridLength>.Default.Equals(GapColumnWidth, next.GapColumnWidth)) { GapColumnWidth = next.GapColumnWidth; PropertyChanged?.Invoke(this, ChangedGapColumnWidth); }
            if (!EqualityComparer<double>.Default.Equals(RowHeight, next.RowHeight)) { RowHeight = next.RowHeight; PropertyChanged?.Invoke(this, ChangedRowHeight); }
        }
        /// <summary>
        /// Builds a row model from one entry. classColorOverride, when it parses, wins over the
        /// entry's numeric class color, and a positive displayPosition wins over the overall
        /// position.
        /// </summary>
        public static StandingsRowViewModel Create(StandingsEntry entry, VisionThemeSettings theme,
            double sessionBestLap, VisionWidgetSettings widget, bool isTeamRace, int rowIndex,
            Brush alternatingRowBrush, string? classColorOverride = null, int? displayPosition = null)
        {
            // Gap text: no gap gives a dash; the leader on the lead lap (within 0.001 s) gives
            // "0.0"; a lapped car gives "+N L". Other cars get the gap in seconds, e.g. 3.4567
            // with 2 decimals gives "+3.46". Decimal settings outside 0–3 use 3.
            var gap = !entry.HasGap
                ? "—"
                : entry.LapsBehind == 0 && Math.Abs(entry.GapToLeaderSeconds) < 0.001
                    ? "0.0"
                    : entry.LapsBehind > 0
                        ? $"+{entry.LapsBehind} L"
                        : FormatPositiveTime(entry.GapToLeaderSeconds, widget.TimingDecimalPlaces, 3);
            var classColor = ParseClassColor(classColorOverride, entry.CarClassColor);
            // Color.ToString yields a #AARRGGBB string, so the class color goes through the same
            // brush cache as every other color.
            var classBrush = CreateBrush(classColor.ToString(), "#FF495463");
            // Text on the class color is chosen by Rec. 709 luma: (255,255,0) gives about 236.6,
            // above 170, so dark text; (0,0,255) gives about 18.4, so white text.
            var classText = CreateBrush(0.2126 * classColor.R + 0.7152 * classColor.G + 0.0722 * classColor.B > 170 ? "#FF12151B" : "#FFFFFFFF", "#FFFFFFFF");
            // Gap text uses the positive color only for the leader, using the same 0.001 s test as
            // the gap text; all other rows use the muted color.
            var gapBrush = CreateBrush(entry.HasGap && entry.LapsBehind == 0 && Math.Abs(entry.GapToLeaderSeconds) < 0.001 ? theme.PositiveColor : theme.MutedTextColor, entry.HasGap && entry.LapsBehind == 0 && Math.Abs(entry.GapToLeaderSeconds) < 0.001 ? "#FF4ED69C" : "#FFA2AAB8");
            // Every entry whose best lap is within 0.001 s of the session best gets the highlight
            // color, so a tie highlights more than one row.
            var isSessionFastest = sessionBestLap > 0 && Math.Abs(entry.BestLapTimeSeconds - sessionBestLap) < 0.001;
            var bestLapBrush = CreateBrush(isSessionFastest ? "#FFC879FF" : theme.TextColor, isSessionFastest ? "#FFC879FF" : "#FFF7F8FA");
            // Position falls back from the class position passed in, to the overall position, to a
            // dash when neither is positive.
            var position = displayPosition is > 0 ? displayPosition.Value.ToString() : entry.OverallPosition > 0 ? entry.OverallPosition.ToString() : "—";
            var classPosition = string.Empty;
            var carNumber = string.IsNullOrWhiteSpace(entry.CarNumber) ? "—" : entry.CarNumber;
            // Team names are used only in team races with the option on and a non-blank team name.
            // Otherwise the setting chooses the full or the short driver name.
            var driver = isTeamRace && widget.StandingsUseTeamNames && !string.IsNullOrWhiteSpace(entry.TeamName)
                ? entry.TeamName
                : widget.ShowFullDriverNames ? entry.FullDriverName : entry.DriverName;
            var countryFlag = VisionDriverFormatting.CountryFlagAsset(entry.CountryName);
            var carModel = entry.CarModel;
            var carLogoText = VisionDriverFormatting.CarLogoFallback(entry.CarModel);
            var carLogoSource = VisionDriverFormatting.CarLogoAsset(entry.CarModel);
            var safetyRating = entry.License;
            // DSQ for a disqualified entry, the flag text otherwise. The text only shows when
            // penalty status is enabled and the entry has a penalty or is disqualified.
            var penaltyText = entry.IsDisqualified ? "DSQ" : "BLACK / SLOW";
            var iRating = VisionIRatingEstimator.Format(entry.IRating, widget.ShowFullIRating,
                false, entry.EstimatedIRatingGain);
            var iRatingGain = VisionIRatingEstimator.FormatGain(entry.EstimatedIRatingGain);
            var bestLap = FormatLapTime(entry.BestLapTimeSeconds, widget.FastestLapDecimalPlaces);
            var lastLap = FormatLapTime(entry.LastLapTimeSeconds, widget.LastLapDecimalPlaces);
            var averageLap = FormatLapTime(entry.AverageLapTimeSeconds, widget.AverageLapDecimalPlaces);
            var gapText = gap;
            var classBrushValue = classBrush;
            var classTextValue = classText;
            var bestLapBrushValue = bestLapBrush;
            var gapBrushValue = gapBrush;
            var licenseBrush = CreateLicenseBrush(entry.LicenseColor, theme.AccentColor);
            var carLogoBrush = CreateBrush(VisionDriverFormatting.CarLogoColor(entry.CarModel), "#FF38414D");
            var iRatingBackground = CreateBrush(widget.UseWhiteIRatingBackground ? "#FFFFFFFF" : "#00000000", "#00000000");
            var iRatingForeground = CreateBrush(widget.UseWhiteIRatingBackground ? "#FF101318" : theme.TextColor, widget.UseWhiteIRatingBackground ? "#FF101318" : "#FFF7F8FA");
            // A missing gain counts as 0 and so takes the positive color, though the gain cell is
            // hidden when no gain exists.
            var iRatingGainBrush = CreateBrush((entry.EstimatedIRatingGain ?? 0) >= 0 ? theme.PositiveColor : theme.NegativeColor, (entry.EstimatedIRatingGain ?? 0) >= 0 ? "#FF4ED69C" : "#FFFF5C68");
            // The flag shows only when it is enabled and an asset is found for the country name.
            var countryVisibility = widget.ShowCountryFlag && VisionDriverFormatting.CountryFlagAsset(entry.CountryName) is not null ? Visibility.Visible : Visibility.Collapsed;
            var carModelVisibility = widget.ShowCarModel && !string.IsNullOrWhiteSpace(entry.CarModel) ? Visibility.Visible : Visibility.Collapsed;
            var safetyRatingVisibility = widget.ShowSafetyRating && !string.IsNullOrWhiteSpace(entry.License) ? Visibility.Visible : Visibility.Collapsed;
            var penaltyVisibility = widget.ShowPenaltyStatus && (entry.HasPenalty || entry.IsDisqualified) ? Visibility.Visible : Visibility.Collapsed;
            var iRatingVisibility = widget.ShowIrating && entry.IRating > 0 ? Visibility.Visible : Visibility.Collapsed;
            var iRatingGainVisibility = widget.ShowIRatingGain && entry.EstimatedIRatingGain.HasValue ? Visibility.Visible : Visibility.Collapsed;
            // Pit road takes precedence over out lap when both are set.
            var pitStatus = entry.IsOnPitRoad ? "PIT" : entry.IsOutLap ? "OUT" : string.Empty;
            var pitVisibility = entry.IsOnPitRoad || entry.IsOutLap ? Visibility.Visible : Visibility.Collapsed;
            var isPlayer = entry.IsPlayer;
            // Odd row indexes are striped when alternating rows are enabled, e.g. indexes 1, 3 and
            // 5.
            var isAlternatingHighlighted = widget.AlternatingRowsEnabled && rowIndex % 2 == 1;
            var alternatingBrushValue = alternatingRowBrush;
            // Row widths follow the header widths, except that the position column is 8 narrower
            // and the gap column 6 narrower, each with its own clamp.
            var positionWidth = widget.ShowPositionColumn ? new GridLength(Math.Clamp(widget.StandingsPositionColumnWidth - 8, 22, 132)) : new GridLength(0);
            var carWidth = widget.ShowCarNumber ? new GridLength(Math.Clamp(widget.StandingsCarColumnWidth, 35, 160)) : new GridLength(0);
            var driverWidth = new GridLength(Math.Clamp(widget.StandingsDriverColumnWidth, 80, 600));
            var countryWidth = widget.ShowCountryFlag ? new GridLength(Math.Clamp(widget.TableCountryColumnWidth, 24, 120)) : new GridLength(0);
            var carLogoWidth = widget.ShowCarModel ? new GridLength(Math.Clamp(widget.TableCarLogoColumnWidth, 32, 160)) : new GridLength(0);
            var safetyWidth = widget.ShowSafetyRating ? new GridLength(Math.Clamp(widget.TableSafetyRatingColumnWidth, 38, 160)) : new GridLength(0);
            var penaltyWidth = widget.ShowPenaltyStatus ? new GridLength(Math.Clamp(widget.TablePenaltyColumnWidth, 20, 180)) : new GridLength(0);
            var iRatingWidth = widget.ShowIrating ? new GridLength(ResolveIRatingWidth(widget)) : new GridLength(0);
            var gainWidth = widget.ShowIRatingGain ? new GridLength(Math.Clamp(widget.IRatingGainColumnWidth, 28, 120)) : new GridLength(0);
            var fastestWidth = widget.ShowFastestLapColumn ? new GridLength(Math.Clamp(widget.StandingsFastestColumnWidth, 55, 200)) : new GridLength(0);
            var lastWidth = widget.ShowLastLapColumn ? new GridLength(Math.Clamp(widget.StandingsLastColumnWidth, 55, 200)) : new GridLength(0);
            var averageWidth = widget.ShowAverageLapColumn ? new GridLength(Math.Clamp(widget.StandingsAverageLapColumnWidth, 55, 200)) : new GridLength(0);
            var gapWidth = widget.ShowGapColumn ? new GridLength(Math.Clamp(widget.StandingsGapColumnWidth - 6, 39, 194)) : new GridLength(0);
            // Row height is clamped to 18–72 and becomes the display item's height, which both the
            // merge in UpdateSnapshot and ResizeHeightToRows use.
            var rowHeight = Math.Clamp(theme.RowHeight, 18, 72);
            return new StandingsRowViewModel(
                position, classPosition, carNumber, driver,
                countryFlag, carModel, carLogoText, carLogoSource, safetyRating, penaltyText, iRating, iRatingGain,
                bestLap, lastLap, averageLap, gapText, classBrushValue, classTextValue, bestLapBrushValue, gapBrushValue,
                licenseBrush, carLogoBrush, iRatingBackground, iRatingForeground, iRatingGainBrush, countryVisibility, carModelVisibility, safetyRatingVisibility, penaltyVisibility, iRatingVisibility, iRatingGainVisibility, pitStatus, pitVisibility,
                isPlayer, isAlternatingHighlighted, alternatingBrushValue, positionWidth, carWidth, driverWidth, countryWidth, carLogoWidth, safetyWidth, penaltyWidth, iRatingWidth, gainWidth, fastestWidth, lastWidth, averageWidth, gapWidth, rowHeight);
        }

        /// <summary>
        /// Normalizes license color strings before parsing. A 0x prefix becomes #FF with the rest
        /// kept, and a bare six-character value gets #FF in front, so "0x123456" and "123456" both
        /// become "#FF123456". Other values are parsed as given, with the theme accent color as
        /// fallback.
        /// </summary>
        private static Brush CreateLicenseBrush(string? value, string fallback)
        {
            var normalized = value?.Trim() ?? string.Empty;
            if (normalized.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                normalized = "#FF" + normalized[2..];
            }
            else if (normalized.Length == 6)
            {
                normalized = "#FF" + normalized;
            }
            return CreateBrush(normalized, fallback);
        }

        /// <summary>
        /// A class color string that parses wins. Otherwise a non-zero integer is read as 0xRRGGBB
        /// with full alpha, e.g. 0x123456 gives R 0x12, G 0x34, B 0x56. Zero means no color and
        /// yields a fixed default.
        /// </summary>
        private static Color ParseClassColor(string? value, int fallback)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                try
                {
                    return (Color)ColorConverter.ConvertFromString(value)!;
                }
                catch
                {
                    // Ignore invalid color strings and fall back to the numeric color.
                }
            }

            if (fallback != 0)
            {
                return Color.FromRgb((byte)((fallback >> 16) & 0xFF), (byte)((fallback >> 8) & 0xFF), (byte)(fallback & 0xFF));
            }

            return Color.FromRgb(0x49, 0x54, 0x63);
        }

        /// <summary>
        /// Formats as minutes:seconds with 0–3 decimals (other settings use 3): 83.456 s gives
        /// "1:23.456", or "1:23.5" with one decimal. Zero, negative or non-finite times give a
        /// dash.
        /// </summary>
        private static string FormatLapTime(double seconds, int configuredDecimals)
        {
            if (!double.IsFinite(seconds) || seconds <= 0)
            {
                return "—";
            }

            var minutes = (int)(seconds / 60);
            var secondsPart = seconds - minutes * 60;
            var decimals = configuredDecimals is >= 0 and <= 3 ? configuredDecimals : 3;
            var secondFormat = decimals is not 0 ? $"00.{new string('0', decimals)}" : "00";
            return minutes.ToString(CultureInfo.InvariantCulture) + ":" + secondsPart.ToString(secondFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Prefixes + and formats with the configured decimals, or fallbackDecimals when the
        /// setting is outside 0–3. The invariant culture keeps the dot as separator.
        /// </summary>
        private static string FormatPositiveTime(double seconds, int configuredDecimals, int fallbackDecimals)
        {
            var decimals = configuredDecimals is >= 0 and <= 3 ? configuredDecimals : fallbackDecimals;
            var format = decimals is not 0 ? $"0.{new string('0', decimals)}" : "0";
            return $"+{seconds.ToString(format, CultureInfo.InvariantCulture)}";
        }
    }
    /// <summary>
    /// One list item type for both class headers and driver rows. Headers have no Row and are 30
    /// high; rows carry their view model and row height, and the visibilities let one item template
    /// show either part. Record equality compares Row and the brush by reference, which decides
    /// whether UpdateSnapshot replaces an item.
    /// </summary>
    private sealed record StandingsDisplayItem(StandingsRowViewModel? Row,
        string ClassHeaderText, string ClassCarCountText, Brush ClassGroupBrush,
        Visibility ClassHeaderVisibility, Visibility RowVisibility,
        double Height)
    {
        /// <summary>
        /// Class names are upper-cased with the invariant culture and the count reads "N CARS". The
        /// header brush uses 76% of the color's alpha.
        /// </summary>
        public static StandingsDisplayItem CreateHeader(string className, int carCount, string color)
            => new(null, className.ToUpperInvariant(), $"{carCount} CARS",
                CreateBrush(color, "#FF495463", 0.76), Visibility.Visible,
                Visibility.Collapsed, 30);

        public static StandingsDisplayItem CreateRow(StandingsRowViewModel row)
            => new(row, string.Empty, string.Empty,
                Brushes.Transparent, Visibility.Collapsed, Visibility.Visible,
                row.RowHeight);
    }
}
