/*
 * Shows a live relative table of drivers in a borderless WPF overlay, styled from theme and widget
 * settings and refreshed from telemetry snapshots. ApplySettings sets brushes, resources, font
 * scale and shape, and stores the widget settings that TableRowGrid_Loaded later reads to size and
 * order each row's columns, so rows loaded before the first ApplySettings call get no column
 * layout. UpdateSnapshot turns each snapshot into row view models and merges them into one bound
 * collection by index. Edit mode switches the Win32 extended style between click-through and
 * interactive, and enables dragging and resizing, which raise BoundsChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using BridaLor.Services;
using BridaLor.Vision;
using BridaLor.Vision.Relative;

namespace BridaLor.Vision.Overlay
{
    public partial class RelativeOverlayWindow : Window
    {
        /// <summary>
        /// Win32 index and extended-style flags used by ApplyExtendedWindowStyle: tool-window is
        /// always set, while transparent and no-activate are toggled together so that outside edit
        /// mode the overlay passes mouse input through and never takes focus from the game.
        /// </summary>
        private const int GwlExStyle = -20;
        private const long WsExTransparent = 0x00000020L;
        private const long WsExToolWindow = 0x00000080L;
        private const long WsExNoActivate = 0x08000000L;

        /// <summary>
        /// The one collection bound as ItemsSource; it is never replaced, only mutated, so each row
        /// keeps its view model object and its visual container across telemetry ticks. Row i
        /// always holds the values of the snapshot's entry i, not a fixed driver.
        /// </summary>
        private readonly ObservableCollection<RelativeRowViewModel> _displayedRows = new();
        /// <summary>
        /// Read by RefreshHeaderBadges, ApplyExtendedWindowStyle, the drag handler and the
        /// resize-start handler; it must be set before those run, which SetEditMode does.
        /// </summary>
        private bool _isEditMode;
        /// <summary>
        /// Connection state of the latest snapshot, kept only so RefreshHeaderBadges can decide
        /// whether the live badge shows.
        /// </summary>
        private bool _isConnected;
        /// <summary>
        /// True only between a resize-handle press in edit mode and its release; the move and
        /// release handlers ignore events while it is false.
        /// </summary>
        private bool _isResizing;
        /// <summary>
        /// Pointer position in window coordinates at the start of a resize; moves are measured as a
        /// delta from it.
        /// </summary>
        private System.Windows.Point _resizeStart;
        private double _resizeStartWidth;
        private double _resizeStartHeight;
        /// <summary>
        /// Starts at -1, outside the 0.5 to 2.5 clamp range, so the first ApplyFontScale call can
        /// never match it and always installs a transform.
        /// </summary>
        private double _appliedFontScale = -1;
        /// <summary>
        /// Static, so every overlay instance shares it. Keys combine the color text, fallback and
        /// opacity multiplier, compared case-insensitively; entries are never removed, so it grows
        /// by one per distinct combination. Every access is under a lock on the dictionary itself.
        /// </summary>
        private static readonly Dictionary<string, SolidColorBrush> BrushCache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Built once in the constructor and fed widget and brush values on every ApplySettings; it
        /// also follows the edit-mode switch.
        /// </summary>
        private readonly VisionWindowShapeEditor _shapeEditor;
        /// <summary>
        /// Null until the first ApplySettings; TableRowGrid_Loaded does nothing while it is null.
        /// </summary>
        private VisionWidgetSettings? _currentWidget;
        /// <summary>
        /// Raised after a drag move ends and after a resize ends, so listeners receive the final
        /// position or size once per gesture rather than on every mouse move.
        /// </summary>
        public event Action? BoundsChanged;

        /// <summary>
        /// Native entry points for reading and writing window data. 32-bit user32 exports only the
        /// non-Ptr variants, so both pairs are declared and the helpers below pick one by pointer
        /// size.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
        private static extern IntPtr GetWindowLongPtr64(IntPtr windowHandle, int index);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
        private static extern int GetWindowLong32(IntPtr windowHandle, int index);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
        private static extern IntPtr SetWindowLongPtr64(IntPtr windowHandle, int index, IntPtr newValue);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
        private static extern int SetWindowLong32(IntPtr windowHandle, int index, int newValue);

        /// <summary>
        /// InitializeComponent must run before the shape editor is built, because the editor takes
        /// the named XAML elements OverlayCard and RootContentGrid. The native handle does not
        /// exist yet, so the window style is applied later from SourceInitialized.
        /// </summary>
        public RelativeOverlayWindow()
        {
            InitializeComponent();
            _shapeEditor = new VisionWindowShapeEditor(this, OverlayCard, RootContentGrid, VisionWidgetKind.Relative);
            SourceInitialized += RelativeOverlayWindow_SourceInitialized;
        }

        /// <summary>
        /// Applies theme and widget settings for the relative widget. Each brush gets a literal
        /// fallback used when the theme color fails to parse, and some get an alpha multiplier. For
        /// example, with a theme opacity of 0.9 the background fallback's alpha of 230 becomes 207.
        /// The same inputs return the same cached brush, so calling this repeatedly with unchanged
        /// settings allocates no new brushes.
        /// </summary>
        public void ApplySettings(VisionSettings settings)
        {
            var theme = settings.GetThemeForWidget(VisionWidgetKind.Relative);
            var widget = settings.GetWidget(VisionWidgetKind.Relative);
            // Stored before any row grid loads, because TableRowGrid_Loaded reads the column order
            // and widths from this object.
            _currentWidget = widget;
            VisionOverlayThemeResources.Apply(this, theme, widget);
            OverlayCard.Background = CreateBrush(theme.BackgroundColor, "#E612151B", theme.Opacity);
            OverlayCard.BorderBrush = CreateBrush(theme.MutedTextColor, "#594C5868", 0.35);
            // A hidden border gets zero thickness rather than a transparent brush, so it takes no
            // layout space; the shape editor call below receives the same zero.
            OverlayCard.BorderThickness = widget.ShowBorder ? new Thickness(theme.BorderThickness) : new Thickness(0);
            OverlayCard.CornerRadius = new CornerRadius(theme.CornerRadius);
            // Header height is either a fixed 30 or 0, so a hidden header takes no space in the
            // grid.
            HeaderRow.Height = widget.ShowHeader ? new GridLength(30) : new GridLength(0);
            HeaderGrid.Background = CreateBrush(theme.HeaderBackgroundColor, "#F5151920", theme.Opacity);
            FooterGrid.Background = CreateBrush(theme.FooterBackgroundColor, "#B91D222B", theme.Opacity);
            AccentBar.Background = CreateBrush(theme.AccentColor, "#FFFF3D2E");
            EditBadge.Background = CreateBrush(theme.AccentColor, "#FFFF3D2E", 0.8);
            // Row templates read these two brushes from the window resources; they are rebuilt
            // from the accent color with the low alphas 0.18 and 0.55.
            Resources["PlayerRowBrush"] = CreateBrush(theme.AccentColor, "#2EFF3D2E", 0.18);
            Resources["PlayerRowBorderBrush"] = CreateBrush(theme.AccentColor, "#88FF3D2E", 0.55);

            // Logo width is clamped to 12..80, and the height keeps a 22:34 aspect ratio: a size
            // of 34 gives a height of 22, and 80 gives about 51.8.
            var logoSize = Math.Clamp(widget.TableCarLogoSize, 12, 80);
            Resources["VisionCarLogoWidth"] = logoSize;
            Resources["VisionCarLogoHeight"] = logoSize * 22.0 / 34.0;

            // FontFamily is rebuilt only when the font name differs, ignoring case, so reapplying
            // unchanged settings leaves the current font object in place.
            if (!FontFamily.Source.Equals(theme.FontFamily, StringComparison.OrdinalIgnoreCase))
            {
                FontFamily = VisionFontCatalog.Create(theme.FontFamily);
            }
            ApplyFontScale(theme.FontScale);
            _shapeEditor.Apply(widget, OverlayCard.BorderBrush, widget.ShowBorder ? theme.BorderThickness : 0, AccentBar.Background);
            // The window itself is made fully opaque; translucency comes only from the brushes'
            // alpha values set above.
            Opacity = 1;
        }

        /// <summary>
        /// Clamps the scale to 0.5..2.5 and skips the work when it is within 0.001 of the last
        /// applied value, so a setting of 3.0 becomes 2.5 and repeated calls at 1.0 change nothing
        /// after the first. A LayoutTransform is used, so layout measures the scaled size and the
        /// card grows or shrinks with the text.
        /// </summary>
        private void ApplyFontScale(double scale)
        {
            scale = Math.Clamp(scale, 0.5, 2.5);
            if (Math.Abs(_appliedFontScale - scale) < 0.001)
            {
                return;
            }

            _appliedFontScale = scale;
            RootContentGrid.LayoutTransform = new ScaleTransform(scale, scale);
        }

        /// <summary>
        /// The flag is set first because RefreshHeaderBadges and ApplyExtendedWindowStyle both read
        /// it. Before the native handle exists, the style step returns early, and SourceInitialized
        /// applies the mode later.
        /// </summary>
        public void SetEditMode(bool enabled)
        {
            _isEditMode = enabled;
            _shapeEditor.SetEditMode(enabled);
            RefreshHeaderBadges();
            ResizeHandle.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            ApplyExtendedWindowStyle();
        }

        /// <summary>
        /// While the host application is active, the overlay drops out of the topmost band so the
        /// host's own windows can cover it; otherwise it stays above other windows.
        /// </summary>
        public void SetHostApplicationActive(bool isActive)
        {
            Topmost = !isActive;
        }

        /// <summary>
        /// Called for each telemetry snapshot. It updates the connection badge, header and footer
        /// text, then either shows an empty-state message or merges fresh row view models into the
        /// bound collection. Widget settings are read again here rather than taken from the stored
        /// widget, so header, footer and row formatting follow the settings object passed in.
        /// </summary>
        public void UpdateSnapshot(RelativeSnapshot snapshot, VisionSettings settings, VisionSessionInfo? sessionInfo)
        {
            _isConnected = snapshot.IsConnected;
            RefreshHeaderBadges();
            var widget = settings.GetWidget(VisionWidgetKind.Relative);
            // The header text is built from the configured fields plus every entry's rating; an
            // empty result while connected falls back to a fixed live label.
            var infoText = VisionOverlayInfoFormatter.Format(
                widget.HeaderInfoFields, widget.HeaderInfoIconFields, widget.HeaderInfoOrder,
                sessionInfo, snapshot.Entries.Select(entry => entry.IRating));
            ConnectionText.Text = snapshot.IsConnected
                ? (string.IsNullOrEmpty(infoText) ? "iRacing · Live" : infoText)
                : L("Warte auf iRacing …", "Waiting for iRacing …");
            // The footer is built only while connected. An empty footer both collapses the grid
            // and sets its row to zero height, so no gap remains; otherwise the row is fixed at
            // 24.
            var footerInfoText = snapshot.IsConnected
                ? VisionOverlayInfoFormatter.Format(
                    widget.FooterInfoFields, widget.FooterInfoIconFields, widget.FooterInfoOrder,
                    sessionInfo, snapshot.Entries.Select(entry => entry.IRating))
                : string.Empty;
            FooterInfoText.Text = footerInfoText;
            FooterGrid.Visibility = string.IsNullOrEmpty(footerInfoText) ? Visibility.Collapsed : Visibility.Visible;
            FooterRow.Height = string.IsNullOrEmpty(footerInfoText) ? new GridLength(0) : new GridLength(24);

            // A disconnected state or an empty entry list hides the rows and shows a message.
            // _displayedRows is left as it is, and the next non-empty snapshot updates those rows
            // in place.
            if (!snapshot.IsConnected || snapshot.Entries.Count == 0)
            {
                RelativeRowsControl.Visibility = Visibility.Collapsed;
                EmptyStateText.Visibility = Visibility.Visible;
                EmptyStateText.Text = snapshot.IsConnected
                    ? L("Warte auf Fahrerdaten …", "Waiting for driver data …")
                    : L("Starte eine iRacing-Session", "Start an iRacing session");
                return;
            }

            var theme = settings.GetThemeForWidget(VisionWidgetKind.Relative);
            // Built once per snapshot and shared by every row; opacity is clamped to 0..1 and the
            // fallback is opaque white.
            var alternatingBrush = CreateBrush(widget.AlternatingRowColor, "#FFFFFFFF", Math.Clamp(widget.AlternatingRowOpacity, 0, 1));
            // The class of the first entry marked as reference; it is empty when no entry is
            // marked, and then no row is treated as another class.
            var referenceClass = snapshot.Entries.FirstOrDefault(entry => entry.IsReference)?.CarClassName ?? string.Empty;
            // A row counts as another class only when it is not the reference row, a reference
            // class exists, and the class name differs ignoring case. For example, with reference
            // "GT3", an entry with "gt3" is the same class, while "LMP2" is another class.
            var next = snapshot.Entries
                .Select((entry, index) => RelativeRowViewModel.Create(entry, theme, widget, index, alternatingBrush,
                    !entry.IsReference && !string.IsNullOrWhiteSpace(referenceClass) &&
                    !string.Equals(entry.CarClassName, referenceClass, StringComparison.OrdinalIgnoreCase)))
                .ToList();

            // Update rows in place instead of recreating every row on every telemetry tick.
            if (!ReferenceEquals(RelativeRowsControl.ItemsSource, _displayedRows))
            {
                // ItemsSource is assigned only once, because reassigning it would make the control
                // regenerate every row container.
                RelativeRowsControl.ItemsSource = _displayedRows;
            }

            // Merges the rows by index: existing rows take the new values through UpdateFrom,
            // which notifies only changed properties, and extra new rows are appended. With 5 rows
            // shown and 8 new ones, rows 0 to 4 are updated and 3 are added.
            for (var i = 0; i < next.Count; i++)
            {
                if (i < _displayedRows.Count)
                {
                    _displayedRows[i].UpdateFrom(next[i]);
                }
                else
                {
                    _displayedRows.Add(next[i]);
                }
            }

            // Surplus rows are removed from the end, one at a time. With 8 rows shown and 5 new
            // ones, rows 7, 6 and 5 are removed in that order.
            while (_displayedRows.Count > next.Count)
            {
                _displayedRows.RemoveAt(_displayedRows.Count - 1);
            }

            EmptyStateText.Visibility = Visibility.Collapsed;
            RelativeRowsControl.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Returns the English text only when the current language is exactly "en"; any other
        /// value, including null, gives the German text.
        /// </summary>
        private static string L(string german, string english)
        {
            return LocalizationService.CurrentLanguage == "en" ? english : german;
        }

        /// <summary>
        /// The edit badge shows in edit mode. The live badge shows only when not editing and
        /// connected, so the two never show together.
        /// </summary>
        private void RefreshHeaderBadges()
        {
            EditBadge.Visibility = _isEditMode ? Visibility.Visible : Visibility.Collapsed;
            LiveBadge.Visibility = !_isEditMode && _isConnected ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// This is the first point at which the native handle exists; it applies whatever edit mode
        /// was set before, which ApplyExtendedWindowStyle had to skip then.
        /// </summary>
        private void RelativeOverlayWindow_SourceInitialized(object? sender, EventArgs e)
        {
            ApplyExtendedWindowStyle();
        }

        /// <summary>
        /// Reads the current extended style, adds the tool-window flag, then clears or sets the
        /// transparent and no-activate flags together according to edit mode. Because it only adds
        /// and removes these flags, all other style bits set by WPF are kept.
        /// </summary>
        private void ApplyExtendedWindowStyle()
        {
            // The handle is zero until the window's source is initialized; SourceInitialized calls
            // this again once it exists.
            var handle = new WindowInteropHelper(this).Handle;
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
        /// Dragging works only in edit mode, when the window is not click-through. DragMove returns
        /// only after the button is released, so BoundsChanged fires once with the final position.
        /// </summary>
        private void OverlayCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!_isEditMode || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            DragMove();
            BoundsChanged?.Invoke();
        }

        /// <summary>
        /// Records the pointer position and the current actual size as the baseline for the move
        /// handler. Capturing the mouse keeps move and release events coming to the handle even
        /// when the pointer leaves it. Marking the event handled stops it from bubbling further to
        /// ancestor handlers such as a drag handler.
        /// </summary>
        private void ResizeHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!_isEditMode)
            {
                return;
            }

            _isResizing = true;
            _resizeStart = e.GetPosition(this);
            _resizeStartWidth = ActualWidth;
            _resizeStartHeight = ActualHeight;
            ResizeHandle.CaptureMouse();
            e.Handled = true;
        }

        /// <summary>
        /// The new size is the start size plus the pointer's movement, with MinWidth and MinHeight
        /// as lower bounds. For example, a start width of 400 with the pointer moving from x 390 to
        /// x 450 gives 460. Moving left past the minimum stops at the minimum.
        /// </summary>
        private void ResizeHandle_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isResizing)
            {
                return;
            }

            var position = e.GetPosition(this);
            Width = Math.Max(MinWidth, _resizeStartWidth + position.X - _resizeStart.X);
            Height = Math.Max(MinHeight, _resizeStartHeight + position.Y - _resizeStart.Y);
            e.Handled = true;
        }

        /// <summary>
        /// Ends the resize, releases the capture taken at mouse-down, and raises BoundsChanged once
        /// with the final size.
        /// </summary>
        private void ResizeHandle_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isResizing)
            {
                return;
            }

            _isResizing = false;
            ResizeHandle.ReleaseMouseCapture();
            BoundsChanged?.Invoke();
            e.Handled = true;
        }

        /// <summary>
        /// Parses value as a color and falls back to the fallback text on any exception while
        /// parsing or casting. It multiplies the alpha by opacityMultiplier, clamps it to 0..255
        /// and truncates it, so an alpha of 89 with 0.35 becomes 31. The brush is frozen so it is
        /// immutable and can be shared by every row and window. The lock covers only the lookup and
        /// the store, so two callers with the same key may each build a brush, and the later store
        /// replaces the earlier one.
        /// </summary>
        private static SolidColorBrush CreateBrush(string value, string fallback, double opacityMultiplier = 1)
        {
            // The round-trip format keeps close multipliers such as 0.1 and 0.10000001 from
            // sharing a key.
            var key = $"{value}|{fallback}|{opacityMultiplier:R}";
            lock (BrushCache)
            {
                if (BrushCache.TryGetValue(key, out var cached))
                {
                    return cached;
                }
            }

            Color color;
            try
            {
                color = (Color)ColorConverter.ConvertFromString(value);
            }
            catch
            {
                // The fallback is parsed without a guard, so it must always be a valid color
                // string; every caller here passes either a literal or a theme color.
                color = (Color)ColorConverter.ConvertFromString(fallback);
            }

            color.A = (byte)Math.Clamp(color.A * opacityMultiplier, 0, 255);
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            lock (BrushCache)
            {
                BrushCache[key] = brush;
            }

            return brush;
        }

        /// <summary>
        /// Runs once for each row grid when it loads. It sets the column widths in the widget's
        /// configured order, for as many columns as both the order and the grid have, then moves
        /// each child whose Tag holds a column key to that key's index. For example, with the order
        /// Driver, Position, an element tagged Position goes to column 1. Untagged children and
        /// unknown keys stay where they are. Because this runs only on Loaded, an already loaded
        /// grid keeps this layout until it loads again.
        /// </summary>
        private void TableRowGrid_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not Grid grid || _currentWidget == null)
            {
                return;
            }

            var columns = VisionTableColumnLayout.GetOrderedColumns(VisionWidgetKind.Relative, _currentWidget.TableColumnOrder);
            for (var i = 0; i < columns.Count && i < grid.ColumnDefinitions.Count; i++)
            {
                grid.ColumnDefinitions[i].Width = new GridLength(GetColumnWidth(columns[i], _currentWidget));
            }

            foreach (var element in grid.Children.OfType<FrameworkElement>())
            {
                if (element.Tag is string key)
                {
                    var index = columns.ToList().IndexOf(key);
                    if (index >= 0)
                    {
                        Grid.SetColumn(element, index);
                    }
                }
            }
        }

        /// <summary>
        /// Maps a column key to its pixel width: hidden columns get 0, Driver is always shown and
        /// clamped to 80..600, and unknown keys get 0. For example, a gap width of 300 with the gap
        /// column shown becomes 200. The ranges match the column widths computed in
        /// RelativeRowViewModel.Create, so the two stay consistent.
        /// </summary>
        private static double GetColumnWidth(string key, VisionWidgetSettings widget)
        {
            return key switch
            {
                "Position" => widget.ShowPositionColumn ? Math.Clamp(widget.StandingsPositionColumnWidth, 30, 140) : 0,
                "CarNumber" => widget.ShowCarNumber ? Math.Clamp(widget.StandingsCarColumnWidth, 35, 160) : 0,
                "Driver" => Math.Clamp(widget.StandingsDriverColumnWidth, 80, 600),
                "Country" => widget.ShowCountryFlag ? Math.Clamp(widget.TableCountryColumnWidth, 24, 120) : 0,
                "CarLogo" => widget.ShowCarModel ? Math.Clamp(widget.TableCarLogoColumnWidth, 32, 160) : 0,
                "SafetyRating" => widget.ShowSafetyRating ? Math.Clamp(widget.TableSafetyRatingColumnWidth, 38, 160) : 0,
                "Penalty" => widget.ShowPenaltyStatus ? Math.Clamp(widget.TablePenaltyColumnWidth, 20, 180) : 0,
                "IRating" => widget.ShowIrating ? Math.Clamp(widget.StandingsIRatingColumnWidth, 35, 180) : 0,
                "IRatingGain" => widget.ShowIRatingGain ? Math.Clamp(widget.IRatingGainColumnWidth, 28, 120) : 0,
                "Gap" => widget.ShowGapColumn ? Math.Clamp(widget.StandingsGapColumnWidth, 45, 200) : 0,
                _ => 0
            };
        }

        /// <summary>
        /// An 8-byte IntPtr means a 64-bit process, which calls the Ptr entry point; otherwise the
        /// 32-bit result is widened into an IntPtr.
        /// </summary>
        private static IntPtr GetWindowLongPtr(IntPtr windowHandle, int index)
        {
            return IntPtr.Size == 8
                ? GetWindowLongPtr64(windowHandle, index)
                : new IntPtr(GetWindowLong32(windowHandle, index));
        }

        /// <summary>
        /// In a 32-bit process the value is narrowed with ToInt32 before the call; the style flags
        /// used here all fit in 32 bits.
        /// </summary>
        private static IntPtr SetWindowLongPtr(IntPtr windowHandle, int index, IntPtr newValue)
        {
            return IntPtr.Size == 8
                ? SetWindowLongPtr64(windowHandle, index, newValue)
                : new IntPtr(SetWindowLong32(windowHandle, index, newValue.ToInt32()));
        }

        /// <summary>
        /// Holds one displayed row's text, brushes, visibilities and column widths. The setters are
        /// private, so values change only through UpdateFrom, which raises PropertyChanged per
        /// changed property so bindings refresh only what differs.
        /// </summary>
        private sealed class RelativeRowViewModel : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            public string PositionText { get; private set; }
            public string CarNumber { get; private set; }
            public string DriverName { get; private set; }
            public ImageSource? CountryFlagSource { get; private set; }
            public string CarModelText { get; private set; }
            public string CarLogoText { get; private set; }
            public string? CarLogoSource { get; private set; }
            public string SafetyRatingText { get; private set; }
            public string PenaltyText { get; private set; }
            public string IRatingText { get; private set; }
            public string IRatingGainText { get; private set; }
            public string GapText { get; private set; }
            public global::System.Windows.Media.Brush DriverNameBrush { get; private set; }
            public global::System.Windows.Media.Brush ClassBarBrush { get; private set; }
            public global::System.Windows.Visibility ClassBarVisibility { get; private set; }
            public global::System.Windows.Media.Brush ClassBrush { get; private set; }
            public global::System.Windows.Media.Brush ClassTextBrush { get; private set; }
            public global::System.Windows.Media.Brush GapBrush { get; private set; }
            public global::System.Windows.Media.Brush LicenseBrush { get; private set; }
            public global::System.Windows.Media.Brush CarLogoBrush { get; private set; }
            public global::System.Windows.Media.Brush IRatingBackgroundBrush { get; private set; }
            public global::System.Windows.Media.Brush IRatingForegroundBrush { get; private set; }
            public global::System.Windows.Media.Brush IRatingGainBrush { get; private set; }
            public global::System.Windows.Visibility CountryVisibility { get; private set; }
            public global::System.Windows.Visibility CarModelVisibility { get; private set; }
            public global::System.Windows.Visibility SafetyRatingVisibility { get; private set; }
            public global::System.Windows.Visibility PenaltyVisibility { get; private set; }
            public global::System.Windows.Visibility IRatingVisibility { get; private set; }
            public global::System.Windows.Visibility IRatingGainVisibility { get; private set; }
            public string PitStatusText { get; private set; }
            public global::System.Windows.Visibility PitVisibility { get; private set; }
            public bool IsReference { get; private set; }
            public bool IsOtherClass { get; private set; }
            public bool IsAlternatingHighlighted { get; private set; }
            public global::System.Windows.Media.Brush AlternatingRowBrush { get; private set; }
            public global::System.Windows.Media.Brush OtherClassBrush { get; private set; }
            public global::System.Windows.Media.Brush OtherClassBorderBrush { get; private set; }
            public global::System.Windows.GridLength PositionColumnWidth { get; private set; }
            public global::System.Windows.GridLength CarColumnWidth { get; private set; }
            public global::System.Windows.GridLength DriverColumnWidth { get; private set; }
            public global::System.Windows.GridLength CountryColumnWidth { get; private set; }
            public global::System.Windows.GridLength CarLogoColumnWidth { get; private set; }
            public global::System.Windows.GridLength SafetyRatingColumnWidth { get; private set; }
            public global::System.Windows.GridLength PenaltyColumnWidth { get; private set; }
            public global::System.Windows.GridLength IRatingColumnWidth { get; private set; }
            public global::System.Windows.GridLength IRatingGainColumnWidth { get; private set; }
            public global::System.Windows.GridLength GapColumnWidth { get; private set; }
            public double RowHeight { get; private set; }

            /// <summary>
            /// Parameter names match the property names, so Create can pass each value as a named
            /// argument; the constructor raises no notifications because no binding exists yet.
            /// </summary>
            public RelativeRowViewModel(string PositionText, string CarNumber, string DriverName, ImageSource? CountryFlagSource, string CarModelText, string CarLogoText, string? CarLogoSource, string SafetyRatingText, string PenaltyText, string IRatingText, string IRatingGainText, string GapText, global::System.Windows.Media.Brush DriverNameBrush, global::System.Windows.Media.Brush ClassBarBrush, global::System.Windows.Visibility ClassBarVisibility, global::System.Windows.Media.Brush ClassBrush, global::System.Windows.Media.Brush ClassTextBrush, global::System.Windows.Media.Brush GapBrush, global::System.Windows.Media.Brush LicenseBrush, global::System.Windows.Media.Brush CarLogoBrush, global::System.Windows.Media.Brush IRatingBackgroundBrush, global::System.Windows.Media.Brush IRatingForegroundBrush, global::System.Windows.Media.Brush IRatingGainBrush, global::System.Windows.Visibility CountryVisibility, global::System.Windows.Visibility CarModelVisibility, global::System.Windows.Visibility SafetyRatingVisibility, global::System.Windows.Visibility PenaltyVisibility, global::System.Windows.Visibility IRatingVisibility, global::System.Windows.Visibility IRatingGainVisibility, string PitStatusText, global::System.Windows.Visibility PitVisibility, bool IsReference, bool IsOtherClass, bool IsAlternatingHighlighted, global::System.Windows.Media.Brush AlternatingRowBrush, global::System.Windows.Media.Brush OtherClassBrush, global::System.Windows.Media.Brush OtherClassBorderBrush, global::System.Windows.GridLength PositionColumnWidth, global::System.Windows.GridLength CarColumnWidth, global::System.Windows.GridLength DriverColumnWidth, global::System.Windows.GridLength CountryColumnWidth, global::System.Windows.GridLength CarLogoColumnWidth, global::System.Windows.GridLength SafetyRatingColumnWidth, global::System.Windows.GridLength PenaltyColumnWidth, global::System.Windows.GridLength IRatingColumnWidth, global::System.Windows.GridLength IRatingGainColumnWidth, global::System.Windows.GridLength GapColumnWidth, double RowHeight)
            {
                this.PositionText = PositionText;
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
                this.GapText = GapText;
                this.DriverNameBrush = DriverNameBrush;
                this.ClassBarBrush = ClassBarBrush;
                this.ClassBarVisibility = ClassBarVisibility;
                this.ClassBrush = ClassBrush;
                this.ClassTextBrush = ClassTextBrush;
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
                this.IsReference = IsReference;
                this.IsOtherClass = IsOtherClass;
                this.IsAlternatingHighlighted = IsAlternatingHighlighted;
                this.AlternatingRowBrush = AlternatingRowBrush;
                this.OtherClassBrush = OtherClassBrush;
                this.OtherClassBorderBrush = OtherClassBorderBrush;
                this.PositionColumnWidth = PositionColumnWidth;
                this.CarColumnWidth = CarColumnWidth;
                this.DriverColumnWidth = DriverColumnWidth;
                this.CountryColumnWidth = CountryColumnWidth;
                this.CarLogoColumnWidth = CarLogoColumnWidth;
                this.SafetyRatingColumnWidth = SafetyRatingColumnWidth;
                this.PenaltyColumnWidth = PenaltyColumnWidth;
                this.IRatingColumnWidth = IRatingColumnWidth;
                this.IRatingGainColumnWidth = IRatingGainColumnWidth;
                this.GapColumnWidth = GapColumnWidth;
                this.RowHeight = RowHeight;
            }

            /// <summary>
            /// Copies each property from next when it differs, and raises PropertyChanged only for
            /// those properties. Brushes usually compare equal when unchanged, because CreateBrush
            /// returns the same cached object for the same inputs. Strings compare by value,
            /// GridLength by value and unit, and RowHeight by exact double equality. The next
            /// object is used only as a source of values and is then discarded.
            /// </summary>
            public void UpdateFrom(RelativeRowViewModel next)
            {
                if (!EqualityComparer<string>.Default.Equals(PositionText, next.PositionText)) { PositionText = next.PositionText; PropertyChanged?.Invoke(this, ChangedPositionText); }
                if (!EqualityComparer<string>.Default.Equals(CarNumber, next.CarNumber)) { CarNumber = next.CarNumber; PropertyChanged?.Invoke(this, ChangedCarNumber); }
                if (!EqualityComparer<string>.Default.Equals(DriverName, next.DriverName)) { DriverName = next.DriverName; PropertyChanged?.Invoke(this, ChangedDriverName); }
                if (!EqualityComparer<ImageSource>.Default.Equals(CountryFlagSource, next.CountryFlagSource)) { CountryFlagSource = next.CountryFlagSource; PropertyChanged?.Invoke(this, ChangedCountryFlagSource); }
                if (!EqualityComparer<string>.Default.Equals(CarModelText, next.CarModelText)) { CarModelText = next.CarModelText; PropertyChanged?.Invoke(this, ChangedCarModelText); }
                if (!EqualityComparer<string>.Default.Equals(CarLogoText, next.CarLogoText)) { CarLogoText = next.CarLogoText; PropertyChanged?.Invoke(this, ChangedCarLogoText); }
                if (!EqualityComparer<string>.Default.Equals(CarLogoSource, next.CarLogoSource)) { CarLogoSource = next.CarLogoSource; PropertyChanged?.Invoke(this, ChangedCarLogoSource); }
                if (!EqualityComparer<string>.Default.Equals(SafetyRatingText, next.SafetyRatingText)) { SafetyRatingText = next.SafetyRatingText; PropertyChanged?.Invoke(this, ChangedSafetyRatingText); }
                if (!EqualityComparer<string>.Default.Equals(PenaltyText, next.PenaltyText)) { PenaltyText = next.PenaltyText; PropertyChanged?.Invoke(this, ChangedPenaltyText); }
                if (!EqualityComparer<string>.Default.Equals(IRatingText, next.IRatingText)) { IRatingText = next.IRatingText; PropertyChanged?.Invoke(this, ChangedIRatingText); }
                if (!EqualityComparer<string>.Default.Equals(IRatingGainText, next.IRatingGainText)) { IRatingGainText = next.IRatingGainText; PropertyChanged?.Invoke(this, ChangedIRatingGainText); }
                if (!EqualityComparer<string>.Default.Equals(GapText, next.GapText)) { GapText = next.GapText; PropertyChanged?.Invoke(this, ChangedGapText); }
                if (!EqualityComparer<global::System.Windows.Media.Brush>.Default.Equals(DriverNameBrush, next.DriverNameBrush)) { DriverNameBrush = next.DriverNameBrush; PropertyChanged?.Invoke(this, ChangedDriverNameBrush); }
                if (!EqualityComparer<global::System.Windows.Media.Brush>.Default.Equals(ClassBarBrush, next.ClassBarBrush)) { ClassBarBrush = next.ClassBarBrush; PropertyChanged?.Invoke(this, ChangedClassBarBrush); }
                if (!EqualityComparer<global::System.Windows.Visibility>.Default.Equals(ClassBarVisibility, next.ClassBarVisibility)) { ClassBarVisibility = next.ClassBarVisibility; PropertyChanged?.Invoke(this, ChangedClassBarVisibility); }
                if (!EqualityComparer<global::System.Windows.Media.Brush>.Default.Equals(ClassBrush, next.ClassBrush)) { ClassBrush = next.ClassBrush; PropertyChanged?.Invoke(this, ChangedClassBrush); }
                if (!EqualityComparer<global::System.Windows.Media.Brush>.Default.Equals(ClassTextBrush, next.ClassTextBrush)) { ClassTextBrush = next.ClassTextBrush; PropertyChanged?.Invoke(this, ChangedClassTextBrush); }
                if (!EqualityComparer<global::System.Windows.Media.Brush>.Default.Equals(GapBrush, next.GapBrush)) { GapBrush = next.GapBrush; PropertyChanged?.Invoke(this, ChangedGapBrush); }
                if (!EqualityComparer<global::System.Windows.Media.Brush>.Default.Equals(LicenseBrush, next.LicenseBrush)) { LicenseBrush = next.LicenseBrush; PropertyChanged?.Invoke(this, ChangedLicenseBrush); }
                if (!EqualityComparer<global::System.Windows.Media.Brush>.Default.Equals(CarLogoBrush, next.CarLogoBrush)) { CarLogoBrush = next.CarLogoBrush; PropertyChanged?.Invoke(this, ChangedCarLogoBrush); }
                if (!EqualityComparer<global::System.Windows.Media.Brush>.Default.Equals(IRatingBackgroundBrush, next.IRatingBackgroundBrush)) { IRatingBackgroundBrush = next.IRatingBackgroundBrush; PropertyChanged?.Invoke(this, ChangedIRatingBackgroundBrush); }
                if (!EqualityComparer<global::System.Windows.Media.Brush>.Default.Equals(IRatingForegroundBrush, next.IRatingForegroundBrush)) { IRatingForegroundBrush = next.IRatingForegroundBrush; PropertyChanged?.Invoke(this, ChangedIRatingForegroundBrush); }
                if (!EqualityComparer<global::System.Windows.Media.Brush>.Default.Equals(IRatingGainBrush, next.IRatingGainBrush)) { IRatingGainBrush = next.IRatingGainBrush; PropertyChanged?.Invoke(this, ChangedIRatingGainBrush); }
                if (!EqualityComparer<global::System.Windows.Visibility>.Default.Equals(CountryVisibility, next.CountryVisibility)) { CountryVisibility = next.CountryVisibility; PropertyChanged?.Invoke(this, ChangedCountryVisibility); }
                if (!EqualityComparer<global::System.Windows.Visibility>.Default.Equals(CarModelVisibility, next.CarModelVisibility)) { CarModelVisibility = next.CarModelVisibility; PropertyChanged?.Invoke(this, ChangedCarModelVisibility); }
                if (!EqualityComparer<global::System.Windows.Visibility>.Default.Equals(SafetyRatingVisibility, next.SafetyRatingVisibility)) { SafetyRatingVisibility = next.SafetyRatingVisibility; PropertyChanged?.Invoke(this, ChangedSafetyRatingVisibility); }
                if (!EqualityComparer<global::System.Windows.Visibility>.Default.Equals(PenaltyVisibility, next.PenaltyVisibility)) { PenaltyVisibility = next.PenaltyVisibility; PropertyChanged?.Invoke(this, ChangedPenaltyVisibility); }
                if (!EqualityComparer<global::System.Windows.Visibility>.Default.Equals(IRatingVisibility, next.IRatingVisibility)) { IRatingVisibility = next.IRatingVisibility; PropertyChanged?.Invoke(this, ChangedIRatingVisibility); }
                if (!EqualityComparer<global::System.Windows.Visibility>.Default.Equals(IRatingGainVisibility, next.IRatingGainVisibility)) { IRatingGainVisibility = next.IRatingGainVisibility; PropertyChanged?.Invoke(this, ChangedIRatingGainVisibility); }
                if (!EqualityComparer<string>.Default.Equals(PitStatusText, next.PitStatusText)) { PitStatusText = next.PitStatusText; PropertyChanged?.Invoke(this, ChangedPitStatusText); }
                if (!EqualityComparer<global::System.Windows.Visibility>.Default.Equals(PitVisibility, next.PitVisibility)) { PitVisibility = next.PitVisibility; PropertyChanged?.Invoke(this, ChangedPitVisibility); }
                if (!EqualityComparer<bool>.Default.Equals(IsReference, next.IsReference)) { IsReference = next.IsReference; PropertyChanged?.Invoke(this, ChangedIsReference); }
                if (!EqualityComparer<bool>.Default.Equals(IsOtherClass, next.IsOtherClass)) { IsOtherClass = next.IsOtherClass; PropertyChanged?.Invoke(this, ChangedIsOtherClass); }
                if (!EqualityComparer<bool>.Default.Equals(IsAlternatingHighlighted, next.IsAlternatingHighlighted)) { IsAlternatingHighlighted = next.IsAlternatingHighlighted; PropertyChanged?.Invoke(this, ChangedIsAlternatingHighlighted); }
                if (!EqualityComparer<global::System.Windows.Media.Brush>.Default.Equals(AlternatingRowBrush, next.AlternatingRowBrush)) { AlternatingRowBrush = next.AlternatingRowBrush; PropertyChanged?.Invoke(this, ChangedAlternatingRowBrush); }
                if (!EqualityComparer<global::System.Windows.Media.Brush>.Default.Equals(OtherClassBrush, next.OtherClassBrush)) { OtherClassBrush = next.OtherClassBrush; PropertyChanged?.Invoke(this, ChangedOtherClassBrush); }
                if (!EqualityComparer<global::System.Windows.Media.Brush>.Default.Equals(OtherClassBorderBrush, next.OtherClassBorderBrush)) { OtherClassBorderBrush = next.OtherClassBorderBrush; PropertyChanged?.Invoke(this, ChangedOtherClassBorderBrush); }
                if (!EqualityComparer<global::System.Windows.GridLength>.Default.Equals(PositionColumnWidth, next.PositionColumnWidth)) { PositionColumnWidth = next.PositionColumnWidth; PropertyChanged?.Invoke(this, ChangedPositionColumnWidth); }
                if (!EqualityComparer<global::System.Windows.GridLength>.Default.Equals(CarColumnWidth, next.CarColumnWidth)) { CarColumnWidth = next.CarColumnWidth; PropertyChanged?.Invoke(this, ChangedCarColumnWidth); }
                if (!EqualityComparer<global::System.Windows.GridLength>.Default.Equals(DriverColumnWidth, next.DriverColumnWidth)) { DriverColumnWidth = next.DriverColumnWidth; PropertyChanged?.Invoke(this, ChangedDriverColumnWidth); }
                if (!EqualityComparer<global::System.Windows.GridLength>.Default.Equals(CountryColumnWidth, next.CountryColumnWidth)) { CountryColumnWidth = next.CountryColumnWidth; PropertyChanged?.Invoke(this, ChangedCountryColumnWidth); }
                if (!EqualityComparer<global::System.Windows.GridLength>.Default.Equals(CarLogoColumnWidth, next.CarLogoColumnWidth)) { CarLogoColumnWidth = next.CarLogoColumnWidth; PropertyChanged?.Invoke(this, ChangedCarLogoColumnWidth); }
                if (!EqualityComparer<global::System.Windows.GridLength>.Default.Equals(SafetyRatingColumnWidth, next.SafetyRatingColumnWidth)) { SafetyRatingColumnWidth = next.SafetyRatingColumnWidth; PropertyChanged?.Invoke(this, ChangedSafetyRatingColumnWidth); }
                if (!EqualityComparer<global::System.Windows.GridLength>.Default.Equals(PenaltyColumnWidth, next.PenaltyColumnWidth)) { PenaltyColumnWidth = next.PenaltyColumnWidth; PropertyChanged?.Invoke(this, ChangedPenaltyColumnWidth); }
                if (!EqualityComparer<global::System.Windows.GridLength>.Default.Equals(IRatingColumnWidth, next.IRatingColumnWidth)) { IRatingColumnWidth = next.IRatingColumnWidth; PropertyChanged?.Invoke(this, ChangedIRatingColumnWidth); }
                if (!EqualityComparer<global::System.Windows.GridLength>.Default.Equals(IRatingGainColumnWidth, next.IRatingGainColumnWidth)) { IRatingGainColumnWidth = next.IRatingGainColumnWidth; PropertyChanged?.Invoke(this, ChangedIRatingGainColumnWidth); }
                if (!EqualityComparer<global::System.Windows.GridLength>.Default.Equals(GapColumnWidth, next.GapColumnWidth)) { GapColumnWidth = next.GapColumnWidth; PropertyChanged?.Invoke(this, ChangedGapColumnWidth); }
                if (!EqualityComparer<double>.Default.Equals(RowHeight, next.RowHeight)) { RowHeight = next.RowHeight; PropertyChanged?.Invoke(this, ChangedRowHeight); }
            }

            /// <summary>
            /// One shared, static event-args object per property, reused by every UpdateFrom
            /// notification in place of a new allocation for each change.
            /// </summary>
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedPositionText = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(PositionText));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedCarNumber = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(CarNumber));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedDriverName = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(DriverName));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedCountryFlagSource = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(CountryFlagSource));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedCarModelText = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(CarModelText));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedCarLogoText = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(CarLogoText));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedCarLogoSource = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(CarLogoSource));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedSafetyRatingText = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(SafetyRatingText));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedPenaltyText = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(PenaltyText));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedIRatingText = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(IRatingText));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedIRatingGainText = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(IRatingGainText));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedGapText = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(GapText));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedDriverNameBrush = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(DriverNameBrush));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedClassBarBrush = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(ClassBarBrush));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedClassBarVisibility = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(ClassBarVisibility));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedClassBrush = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(ClassBrush));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedClassTextBrush = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(ClassTextBrush));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedGapBrush = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(GapBrush));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedLicenseBrush = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(LicenseBrush));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedCarLogoBrush = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(CarLogoBrush));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedIRatingBackgroundBrush = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(IRatingBackgroundBrush));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedIRatingForegroundBrush = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(IRatingForegroundBrush));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedIRatingGainBrush = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(IRatingGainBrush));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedCountryVisibility = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(CountryVisibility));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedCarModelVisibility = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(CarModelVisibility));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedSafetyRatingVisibility = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(SafetyRatingVisibility));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedPenaltyVisibility = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(PenaltyVisibility));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedIRatingVisibility = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(IRatingVisibility));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedIRatingGainVisibility = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(IRatingGainVisibility));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedPitStatusText = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(PitStatusText));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedPitVisibility = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(PitVisibility));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedIsReference = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(IsReference));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedIsOtherClass = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(IsOtherClass));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedIsAlternatingHighlighted = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(IsAlternatingHighlighted));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedAlternatingRowBrush = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(AlternatingRowBrush));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedOtherClassBrush = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(OtherClassBrush));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedOtherClassBorderBrush = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(OtherClassBorderBrush));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedPositionColumnWidth = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(PositionColumnWidth));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedCarColumnWidth = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(CarColumnWidth));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedDriverColumnWidth = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(DriverColumnWidth));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedCountryColumnWidth = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(CountryColumnWidth));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedCarLogoColumnWidth = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(CarLogoColumnWidth));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedSafetyRatingColumnWidth = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(SafetyRatingColumnWidth));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedPenaltyColumnWidth = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(PenaltyColumnWidth));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedIRatingColumnWidth = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(IRatingColumnWidth));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedIRatingGainColumnWidth = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(IRatingGainColumnWidth));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedGapColumnWidth = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(GapColumnWidth));
            private static readonly global::System.ComponentModel.PropertyChangedEventArgs ChangedRowHeight = new global::System.ComponentModel.PropertyChangedEventArgs(nameof(RowHeight));
            /// <summary>
            /// Builds a row's display values from one entry. It formats the gap or lap difference,
            /// derives class colors and a readable text color, picks the gap, name and rating
            /// brushes, and decides each cell's visibility from the widget flags together with
            /// whether the entry has data. Column widths use the same clamps as GetColumnWidth.
            /// Every brush goes through CreateBrush, so equal inputs give shared cached objects.
            /// </summary>
            public static RelativeRowViewModel Create(
                RelativeEntry entry,
                VisionThemeSettings theme,
                VisionWidgetSettings widget,
                int rowIndex,
                global::System.Windows.Media.Brush alternatingRowBrush,
                bool isOtherClass)
            {
                // The reference row shows an unsigned zero, such as "0.0" with one decimal. A
                // nonzero lap difference shows a signed lap count, such as "+2 L" or "-1 L".
                // Otherwise it shows signed seconds: -1.234 with 2 decimals gives "-1.23", and
                // with an out-of-range setting such as 5 it falls back to one decimal, "-1.2".
                var lapDifference = entry.IsReference
                    ? FormatUnsignedTime(0, widget.TimingDecimalPlaces, 1)
                    : entry.LapDifference != 0
                        ? FormattableString.Invariant($"{entry.LapDifference:+#;-#} L")
                        : FormatSignedTime(entry.GapSeconds, widget.TimingDecimalPlaces, 1);
                // The class color is packed as 0xRRGGBB in an int, so 0x336699 gives R 0x33, G
                // 0x66, B 0x99. A value of 0 selects a fixed dark gray instead.
                var classColor = entry.CarClassColor == 0
                    ? global::System.Windows.Media.Color.FromRgb(0x49, 0x54, 0x63)
                    : global::System.Windows.Media.Color.FromRgb((byte)((entry.CarClassColor >> 16) & 0xFF), (byte)((entry.CarClassColor >> 8) & 0xFF), (byte)(entry.CarClassColor & 0xFF));
                // Color.ToString gives the "#AARRGGBB" text, which CreateBrush parses back, so
                // equal class colors share one cached brush.
                var classBrush = RelativeOverlayWindow.CreateBrush(classColor.ToString(), "#FF495463");
                // Picks dark or white text by the Rec. 709 luminance weights. Pure yellow
                // (255,255,0) gives about 236.6, which is over 170, so it gets dark text; pure red
                // gives about 54.2, so it gets white text.
                var classTextBrush = RelativeOverlayWindow.CreateBrush(0.2126 * classColor.R + 0.7152 * classColor.G + 0.0722 * classColor.B > 170 ? "#FF12151B" : "#FFFFFFFF", "#FFFFFFFF");
                // A gap of zero or less uses the positive color and anything greater uses the
                // negative color; each choice has a matching fallback.
                var gapBrush = RelativeOverlayWindow.CreateBrush(entry.GapSeconds <= 0 ? theme.PositiveColor : theme.NegativeColor, entry.GapSeconds <= 0 ? "#FF4ED69C" : "#FFFF5C68");
                // Slot 2 selects the second other-class color; every other slot, including 0, uses
                // the first.
                var otherClassColor = entry.ClassColorSlot == 2 ? widget.RelativeOtherClass2Color : widget.RelativeOtherClassColor;
                // The driver name is tinted by lap difference: one fixed color for laps ahead,
                // another for laps behind, and the theme text color when on the same lap.
                var lapDifferenceBrush = entry.LapDifference > 0
                    ? RelativeOverlayWindow.CreateBrush("#FF4DA3FF", "#FF4DA3FF")
                    : entry.LapDifference < 0
                        ? RelativeOverlayWindow.CreateBrush("#FFFF4B55", "#FFFF4B55")
                        : RelativeOverlayWindow.CreateBrush(theme.TextColor, "#FFF7F8FA");
                return new RelativeRowViewModel(
                    PositionText: entry.OverallPosition > 0 ? $"P{entry.OverallPosition}" : "—",
                    CarNumber: string.IsNullOrWhiteSpace(entry.CarNumber) ? "—" : entry.CarNumber,
                    DriverName: widget.ShowFullDriverNames ? entry.FullDriverName : entry.DriverName,
                    CountryFlagSource: VisionDriverFormatting.CountryFlagAsset(entry.CountryName),
                    CarModelText: entry.CarModel,
                    CarLogoText: VisionDriverFormatting.CarLogoFallback(entry.CarModel),
                    CarLogoSource: VisionDriverFormatting.CarLogoAsset(entry.CarModel),
                    SafetyRatingText: entry.License,
                    PenaltyText: entry.IsDisqualified ? "DSQ" : "BLACK / SLOW",
                    IRatingText: VisionIRatingEstimator.Format(entry.IRating, widget.ShowFullIRating, false, entry.EstimatedIRatingGain),
                    IRatingGainText: VisionIRatingEstimator.FormatGain(entry.EstimatedIRatingGain),
                    GapText: lapDifference,
                    DriverNameBrush: lapDifferenceBrush,
                    ClassBarBrush: RelativeOverlayWindow.CreateBrush(otherClassColor, "#FF1E88FF"),
                    ClassBarVisibility: widget.RelativeOtherClassColorEnabled && entry.ClassColorSlot > 0 ? Visibility.Visible : Visibility.Collapsed,
                    ClassBrush: classBrush,
                    ClassTextBrush: classTextBrush,
                    GapBrush: gapBrush,
                    LicenseBrush: CreateLicenseBrush(entry.LicenseColor, theme.AccentColor),
                    CarLogoBrush: RelativeOverlayWindow.CreateBrush(VisionDriverFormatting.CarLogoColor(entry.CarModel), "#FF38414D"),
                    IRatingBackgroundBrush: RelativeOverlayWindow.CreateBrush(widget.UseWhiteIRatingBackground ? "#FFFFFFFF" : "#00000000", "#00000000"),
                    IRatingForegroundBrush: RelativeOverlayWindow.CreateBrush(widget.UseWhiteIRatingBackground ? "#FF101318" : theme.TextColor, widget.UseWhiteIRatingBackground ? "#FF101318" : "#FFF7F8FA"),
                    IRatingGainBrush: RelativeOverlayWindow.CreateBrush(entry.EstimatedIRatingGain.GetValueOrDefault() >= 0 ? theme.PositiveColor : theme.NegativeColor, entry.EstimatedIRatingGain.GetValueOrDefault() >= 0 ? "#FF4ED69C" : "#FFFF5C68"),
                    CountryVisibility: widget.ShowCountryFlag && VisionDriverFormatting.CountryFlagAsset(entry.CountryName) != null ? Visibility.Visible : Visibility.Collapsed,
                    CarModelVisibility: widget.ShowCarModel && !string.IsNullOrWhiteSpace(entry.CarModel) ? Visibility.Visible : Visibility.Collapsed,
                    SafetyRatingVisibility: widget.ShowSafetyRating && !string.IsNullOrWhiteSpace(entry.License) ? Visibility.Visible : Visibility.Collapsed,
                    PenaltyVisibility: widget.ShowPenaltyStatus && (entry.HasPenalty || entry.IsDisqualified) ? Visibility.Visible : Visibility.Collapsed,
                    IRatingVisibility: widget.ShowIrating && entry.IRating > 0 ? Visibility.Visible : Visibility.Collapsed,
                    IRatingGainVisibility: widget.ShowIRatingGain && entry.EstimatedIRatingGain != null ? Visibility.Visible : Visibility.Collapsed,
                    PitStatusText: entry.IsOnPitRoad ? "PIT" : (entry.IsOutLap ? "OUT" : string.Empty),
                    PitVisibility: entry.IsOnPitRoad || entry.IsOutLap ? Visibility.Visible : Visibility.Collapsed,
                    IsReference: entry.IsReference,
                    IsOtherClass: isOtherClass,
                    IsAlternatingHighlighted: widget.AlternatingRowsEnabled && rowIndex % 2 == 1,
                    AlternatingRowBrush: alternatingRowBrush,
                    OtherClassBrush: RelativeOverlayWindow.CreateBrush(widget.RelativeOtherClassColor, "#FF1E88FF", Math.Clamp(widget.RelativeOtherClassOpacity, 0.05, 0.8)),
                    OtherClassBorderBrush: RelativeOverlayWindow.CreateBrush(widget.RelativeOtherClassColor, "#FF1E88FF", Math.Clamp(widget.RelativeOtherClassOpacity + 0.28, 0.15, 1)),
                    PositionColumnWidth: widget.ShowPositionColumn ? new GridLength(Math.Clamp(widget.StandingsPositionColumnWidth, 30, 140)) : new GridLength(0),
                    CarColumnWidth: widget.ShowCarNumber ? new GridLength(Math.Clamp(widget.StandingsCarColumnWidth, 35, 160)) : new GridLength(0),
                    DriverColumnWidth: new GridLength(Math.Clamp(widget.StandingsDriverColumnWidth, 80, 600)),
                    CountryColumnWidth: widget.ShowCountryFlag ? new GridLength(Math.Clamp(widget.TableCountryColumnWidth, 24, 120)) : new GridLength(0),
                    CarLogoColumnWidth: widget.ShowCarModel ? new GridLength(Math.Clamp(widget.TableCarLogoColumnWidth, 32, 160)) : new GridLength(0),
                    SafetyRatingColumnWidth: widget.ShowSafetyRating ? new GridLength(Math.Clamp(widget.TableSafetyRatingColumnWidth, 38, 160)) : new GridLength(0),
                    PenaltyColumnWidth: widget.ShowPenaltyStatus ? new GridLength(Math.Clamp(widget.TablePenaltyColumnWidth, 20, 180)) : new GridLength(0),
                    IRatingColumnWidth: widget.ShowIrating ? new GridLength(Math.Clamp(widget.StandingsIRatingColumnWidth, 35, 180)) : new GridLength(0),
                    IRatingGainColumnWidth: widget.ShowIRatingGain ? new GridLength(Math.Clamp(widget.IRatingGainColumnWidth, 28, 120)) : new GridLength(0),
                    GapColumnWidth: widget.ShowGapColumn ? new GridLength(Math.Clamp(widget.StandingsGapColumnWidth, 45, 200)) : new GridLength(0),
                    RowHeight: Math.Clamp(theme.RowHeight, 18, 72));
            }

            /// <summary>
            /// Accepts 0 to 3 decimals, or else uses fallbackDecimals, and builds a pattern such as
            /// "0.00". A negative value gets "-" and anything else, including zero, gets "+". A
            /// small negative value that rounds to zero keeps its minus: -0.04 with one decimal
            /// gives "-0.0".
            /// </summary>
            private static string FormatSignedTime(double value, int configuredDecimals, int fallbackDecimals)
            {
                var decimals = configuredDecimals is >= 0 and <= 3 ? configuredDecimals : fallbackDecimals;
                var format = decimals == 0 ? "0" : "0." + new string('0', decimals);
                return value < 0
                    ? "-" + Math.Abs(value).ToString(format, CultureInfo.InvariantCulture)
                    : "+" + Math.Abs(value).ToString(format, CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Same decimal rule as FormatSignedTime but without a sign; for the reference row's
            /// zero it gives "0", "0.0", "0.00" or "0.000".
            /// </summary>
            private static string FormatUnsignedTime(double value, int configuredDecimals, int fallbackDecimals)
            {
                var decimals = configuredDecimals is >= 0 and <= 3 ? configuredDecimals : fallbackDecimals;
                var format = decimals == 0 ? "0" : "0." + new string('0', decimals);
                return value.ToString(format, CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Trims the value; null becomes empty. A "0x" prefix is replaced by an opaque alpha,
            /// so "0xABCDEF" becomes "#FFABCDEF", and a bare 6-character value such as "ABCDEF"
            /// gets the same prefix. Any other form is passed through unchanged, and anything
            /// CreateBrush cannot parse, including empty text, falls back to the given accent
            /// color.
            /// </summary>
            private static global::System.Windows.Media.Brush CreateLicenseBrush(string? value, string fallback)
            {
                var candidate = value?.Trim() ?? string.Empty;
                if (candidate.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) candidate = "#FF" + candidate[2..];
                else if (candidate.Length == 6) candidate = "#FF" + candidate;
                return RelativeOverlayWindow.CreateBrush(candidate, fallback);
            }
        }

    }
}
