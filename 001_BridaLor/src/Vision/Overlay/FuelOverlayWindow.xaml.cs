/*
 * Drives a borderless fuel overlay window. ApplySettings styles it from the fuel widget's theme
 * and settings, and UpdateSnapshot is called for each fuel reading to fill the header text, fuel
 * level bar, metric list and status line. SetEditMode turns on edit mode, in which the card can be
 * dragged and resized and BoundsChanged is raised when a move or resize ends. Outside edit mode,
 * Win32 extended styles make the window click-through and non-activating. Those styles need both
 * the edit flag and the native handle, so they are reapplied when the handle is created and
 * whenever edit mode changes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using BridaLor.Services;
using BridaLor.Vision.Fuel;

namespace BridaLor.Vision.Overlay
{
    public partial class FuelOverlayWindow : Window
    {
        /// <summary>
        /// Win32 extended-style index and flags. The tool-window flag keeps the window off the
        /// taskbar and Alt+Tab, the transparent flag lets mouse input pass through to windows
        /// beneath, and the no-activate flag stops clicks from taking focus.
        /// </summary>
        private const int GwlExStyle = -20;
        private const long WsExTransparent = 0x20L;
        private const long WsExToolWindow = 0x80L;
        private const long WsExNoActivate = 0x8000000L;

        /// <summary>
        /// Gates dragging and resizing, and decides which extended-style flags
        /// ApplyExtendedWindowStyle sets.
        /// </summary>
        private bool _isEditMode;
        /// <summary>
        /// Resize state is captured on mouse-down on the handle, so each later move sizes the
        /// window from these start values rather than from the previous move.
        /// </summary>
        private bool _isResizing;
        private System.Windows.Point _resizeStart;
        private double _resizeStartWidth;
        private double _resizeStartHeight;
        private readonly VisionWindowShapeEditor _shapeEditor;
        /// <summary>
        /// Latest fuel level, clamped to 0..100, read by the deferred bar-width update when it
        /// runs.
        /// </summary>
        private double _lastFuelLevelPercent;
        /// <summary>
        /// Default set and order of the four fuel metrics; the widget's field-order and
        /// visible-field lists select and arrange from these keys.
        /// </summary>
        private static readonly string[] FuelMetricKeys = { "CurrentFuel", "AveragePerLap", "FuelRemaining", "RefuelNeeded" };

        /// <summary>
        /// Raised after a drag or resize ends, so the caller can read and store the new position
        /// and size.
        /// </summary>
        public event System.Action? BoundsChanged;

        public FuelOverlayWindow()
        {
            InitializeComponent();
            _shapeEditor = new VisionWindowShapeEditor(this, OverlayCard, RootContentGrid,
                VisionWidgetKind.FuelCalculator);
            // The native handle does not exist until SourceInitialized, so the extended style
            // cannot be applied in the constructor.
            SourceInitialized += SourceInitializedHandler;
        }

        public void ApplySettings(VisionSettings settings)
        {
            VisionThemeSettings theme = settings.GetThemeForWidget(VisionWidgetKind.FuelCalculator);
            VisionWidgetSettings widget = settings.GetWidget(VisionWidgetKind.FuelCalculator);
            VisionOverlayThemeResources.Apply(this, theme, widget);
            FuelItemsControl.ItemsPanel = (System.Windows.Controls.ItemsPanelTemplate)FindResource(
                widget.MetricsVerticalLayout ? "VerticalMetricsPanel" : "FuelHorizontalMetricsPanel");
            FuelLevelBarPanel.Visibility = widget.ShowFuelLevelBar
                ? Visibility.Visible
                : Visibility.Collapsed;
            FuelLevelBarFill.Background = CreateBrush(widget.FuelLevelBarColor, "#FFFF3D2E");
            // Bar height is kept within 4..40, and the corner radius is 15% of it, capped at 1.5:
            // a 4-high bar gets 0.6, and any bar from 10 up gets 1.5.
            double barHeight = Math.Clamp(widget.FuelLevelBarHeight, 4, 40);
            FuelLevelBarPanel.Height = barHeight;
            FuelLevelBarTrack.Height = barHeight;
            FuelLevelBarFill.Height = barHeight;
            double barRound = Math.Min(1.5, barHeight * 0.15);
            FuelLevelBarTrack.CornerRadius = new System.Windows.CornerRadius(barRound);
            FuelLevelBarFill.CornerRadius = new System.Windows.CornerRadius(barRound);
            OverlayCard.Background = CreateBrush(theme.BackgroundColor, "#E612151B", theme.Opacity);
            OverlayCard.BorderBrush = CreateBrush(theme.MutedTextColor, "#594C5868", .35);
            OverlayCard.BorderThickness = widget.ShowBorder ? new Thickness(theme.BorderThickness) : new Thickness(0);
            OverlayCard.CornerRadius = new System.Windows.CornerRadius(theme.CornerRadius);
            // Setting the header row to zero height hides the header without removing its
            // elements.
            HeaderRow.Height = widget.ShowHeader ? new GridLength(30) : new GridLength(0);
            HeaderGrid.Background = CreateBrush(theme.HeaderBackgroundColor, "#F21D222B", theme.Opacity);
            FooterGrid.Background = CreateBrush(theme.FooterBackgroundColor, "#B91D222B", theme.Opacity);
            AccentBar.Background = CreateBrush(theme.AccentColor, "#FFFF3D2E");
            EditBadge.Background = CreateBrush(theme.AccentColor, "#FFFF3D2E", .8);
            ResizeHandle.Background = CreateBrush(theme.AccentColor, "#FFFF3D2E", .75);
            // Rebuilds the font family only when the name differs, ignoring case, so applying the
            // same settings again keeps the existing FontFamily.
            if (!FontFamily.Source.Equals(theme.FontFamily, StringComparison.OrdinalIgnoreCase))
                FontFamily = VisionFontCatalog.Create(theme.FontFamily);
            ApplyFontScale(theme.FontScale);
            // The shape editor gets zero border thickness when the border is hidden, matching the
            // card.
            _shapeEditor.Apply(widget, OverlayCard.BorderBrush,
                widget.ShowBorder ? theme.BorderThickness : 0, AccentBar.Background);
            Opacity = 1d;
        }

        /// <summary>
        /// Starts at -1, below any clamped scale, so the first ApplyFontScale call always sets the
        /// transform.
        /// </summary>
        private double _appliedFontScale = -1;

        /// <summary>
        /// Scales the whole content grid through a layout transform, so layout measures the scaled
        /// size. The scale is clamped to 0.5..2.5 (3 becomes 2.5), and a change smaller than 0.001
        /// does not create a new transform.
        /// </summary>
        private void ApplyFontScale(double scale)
        {
            scale = Math.Clamp(scale, 0.5, 2.5);
            if (Math.Abs(_appliedFontScale - scale) < 0.001)
                return;
            _appliedFontScale = scale;
            RootContentGrid.LayoutTransform = new ScaleTransform(scale, scale);
        }

        public void UpdateSnapshot(FuelSnapshot snapshot, VisionSettings settings,
            VisionSessionInfo sessionInfo, IEnumerable<int> iRatings)
        {
            VisionWidgetSettings widget = settings.GetWidget(VisionWidgetKind.FuelCalculator);
            // Header info fields are formatted only while connected; when they produce nothing,
            // the header falls back to a pit-road or live label.
            string preset = snapshot.IsConnected
                ? VisionOverlayInfoFormatter.Format(widget.HeaderInfoFields,
                    widget.HeaderInfoIconFields, widget.HeaderInfoOrder, sessionInfo, iRatings)
                : string.Empty;
            ConnectionText.Text = snapshot.IsConnected
                ? (string.IsNullOrEmpty(preset)
                    ? (snapshot.IsOnPitRoad ? "iRacing · Pit road" : "iRacing · Live")
                    : preset)
                : L("Warte auf iRacing …", "Waiting for iRacing …");
            RefreshFuelLevel(snapshot, widget);
            if (!snapshot.IsConnected)
            {
                RefreshFuelItems(snapshot, widget);
                StatusText.Text = L("Starte eine iRacing-Session", "Start an iRacing session");
                return;
            }
            RefreshFuelItems(snapshot, widget);
            // Status takes the first matching case: no full lap measured yet, a race with a
            // session target (last lap and reserve), a race without a target (average), or any
            // other session (average). For example, 5 samples, 2.31 L last and 0.4 reserve laps
            // reads "5 laps · last 2.31 L · reserve 0.4 lap".
            StatusText.Text = !snapshot.HasConsumptionData ? L("Sammle eine vollständige Runde …", "Collecting a full lap …")
                : snapshot.IsRaceSession && snapshot.HasSessionTarget ? $"{snapshot.SampleCount} laps · last {snapshot.LastLapConsumptionLiters:0.00} L · reserve {snapshot.ReserveLaps:0.0} lap"
                : snapshot.IsRaceSession ? $"{snapshot.SampleCount} laps · Ø {snapshot.AverageConsumptionLiters:0.00} L · {L("kein Rennziel", "no race target")}"
                : $"Practice / Qualifying · Ø {snapshot.AverageConsumptionLiters:0.00} L";
            string footer = VisionOverlayInfoFormatter.Format(widget.FooterInfoFields,
                widget.FooterInfoIconFields, widget.FooterInfoOrder, sessionInfo,
                iRatings);
            // Non-empty footer info fields replace the computed status line.
            if (!string.IsNullOrEmpty(footer))
                StatusText.Text = footer;
        }

        /// <summary>
        /// Returns the English text only when the current language is "en"; every other language
        /// gets the German text.
        /// </summary>
        private static string L(string german, string english)
        {
            return LocalizationService.CurrentLanguage == "en" ? english : german;
        }

        /// <summary>
        /// Bar width is set through Dispatcher.BeginInvoke so it runs after layout, when
        /// ActualWidth reflects the panel's current size and visibility. For example, a 200-wide
        /// panel at 37.5% gets a 75-wide fill, and a collapsed panel with zero ActualWidth gets a
        /// zero-width fill.
        /// </summary>
        private void RefreshFuelLevel(FuelSnapshot snapshot, VisionWidgetSettings widget)
        {
            _lastFuelLevelPercent = Math.Clamp(snapshot.FuelLevelPercent, 0, 100);
            FuelLevelBarPanel.Visibility = widget.ShowFuelLevelBar
                ? Visibility.Visible
                : Visibility.Collapsed;
            Dispatcher.BeginInvoke(() =>
            {
                FuelLevelBarFill.Width = Math.Max(0,
                    FuelLevelBarPanel.ActualWidth * _lastFuelLevelPercent / 100d);
            });
        }
        /// <summary>
        /// Builds one display item per visible key, in the order returned by
        /// VisionMetricLayout.GetOrderedKeys, and icon fields swap the text label for a symbol.
        /// Values show a dash while disconnected and, except for current fuel, until consumption
        /// data exists. RefuelNeeded depends on the session: a race with a target shows the litres
        /// to add (e.g. "+12.5 L"), a race without a target shows a dash, and any other session
        /// shows the measured lap count under MEASURED LAPS.
        /// </summary>
        private void RefreshFuelItems(FuelSnapshot snapshot, VisionWidgetSettings widget) { var items=new List<VisionMetricDisplayItem>(); foreach(string key in VisionMetricLayout.GetOrderedKeys(widget.FuelFieldOrder,FuelMetricKeys)) if(VisionMetricLayout.Contains(widget.FuelVisibleFields,key)){ bool conn=snapshot.IsConnected; bool icon=VisionMetricLayout.Contains(widget.FuelIconFields,key); string label=key switch{"CurrentFuel"=>icon?"⛽":"CURRENT FUEL","AveragePerLap"=>icon?"Ø":"AVG / LAP","FuelRemaining"=>icon?"↻":"FUEL LAPS LEFT","RefuelNeeded"=>icon?"+":(snapshot.IsRaceSession?"REFUEL NEEDED":"MEASURED LAPS"),_=>key};string value=key switch{"CurrentFuel"=>conn?$"{snapshot.CurrentFuelLiters:0.0} L":"—","AveragePerLap"=>conn&&snapshot.HasConsumptionData?$"{snapshot.AverageConsumptionLiters:0.00} L":"—","FuelRemaining"=>conn&&snapshot.HasConsumptionData?$"{snapshot.FuelLapsRemaining:0.0} laps":"—","RefuelNeeded"=>conn&&snapshot.HasConsumptionData?(snapshot.IsRaceSession?(snapshot.HasSessionTarget?$"+{snapshot.RefuelLiters:0.0} L":"—"):snapshot.SampleCount.ToString()):"—",_=>string.Empty};items.Add(new VisionMetricDisplayItem(label,value));} FuelItemsControl.ItemsSource=items; }

        /// <summary>
        /// Sets the edit flag before reapplying the window style, because ApplyExtendedWindowStyle
        /// reads it; if no handle exists yet, the SourceInitialized handler applies the style
        /// later.
        /// </summary>
        public void SetEditMode(bool enabled)
        {
            _isEditMode = enabled;
            _shapeEditor.SetEditMode(enabled);
            EditBadge.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            ResizeHandle.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            ApplyExtendedWindowStyle();
        }

        /// <summary>
        /// Keeps the overlay topmost only while the host application is inactive, so the host's own
        /// windows can cover it.
        /// </summary>
        public void SetHostApplicationActive(bool isActive)
        {
            Topmost = !isActive;
        }

        private void SourceInitializedHandler(object? sender, System.EventArgs e) => ApplyExtendedWindowStyle();

        /// <summary>
        /// Reads the current extended style and changes only the three flags, keeping all other
        /// bits. Edit mode clears transparent and no-activate so the card receives clicks for
        /// dragging; otherwise both are set and the overlay ignores input.
        /// </summary>
        private void ApplyExtendedWindowStyle()
        {
            nint handle = new WindowInteropHelper(this).Handle;
            if (handle == System.IntPtr.Zero)
                return;
            long currentStyle = GetWindowLongPtr(handle, GwlExStyle).ToInt64();
            currentStyle |= WsExToolWindow;

            if (_isEditMode)
            {
                currentStyle &= ~WsExTransparent;
                currentStyle &= ~WsExNoActivate;
            }
            else
            {
                currentStyle |= WsExTransparent;
                currentStyle |= WsExNoActivate;
            }

            SetWindowLongPtr(handle, GwlExStyle, new System.IntPtr(currentStyle));
        }

        /// <summary>
        /// DragMove returns only after the drag finishes, so BoundsChanged fires with the final
        /// position.
        /// </summary>
        private void OverlayCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!_isEditMode || e.LeftButton != MouseButtonState.Pressed)
                return;
            DragMove();
            BoundsChanged?.Invoke();
        }

        /// <summary>
        /// Captures the mouse so move and up events reach the handle even when the pointer leaves
        /// it during the resize.
        /// </summary>
        private void ResizeHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!_isEditMode)
                return;
            _isResizing = true;
            _resizeStart = e.GetPosition(this);
            _resizeStartWidth = ActualWidth;
            _resizeStartHeight = ActualHeight;
            ResizeHandle.CaptureMouse();
            e.Handled = true;
        }

        /// <summary>
        /// New size is the start size plus pointer travel since mouse-down, floored at
        /// MinWidth/MinHeight: a start width of 300 with the pointer 40 to the right gives 340,
        /// while a move 400 to the left gives MinWidth.
        /// </summary>
        private void ResizeHandle_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isResizing)
                return;
            var currentPosition = e.GetPosition(this);
            Width = Math.Max(MinWidth, _resizeStartWidth + currentPosition.X - _resizeStart.X);
            Height = Math.Max(MinHeight, _resizeStartHeight + currentPosition.Y - _resizeStart.Y);
            e.Handled = true;
        }

        private void ResizeHandle_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isResizing)
                return;
            _isResizing = false;
            ResizeHandle.ReleaseMouseCapture();
            BoundsChanged?.Invoke();
            e.Handled = true;
        }

        /// <summary>
        /// Parses the colour string, using the fallback when parsing throws, then scales the alpha
        /// channel and clamps it to 0..255: alpha 200 with multiplier 0.5 becomes 100. The brush is
        /// frozen, so it can no longer be modified.
        /// </summary>
        private static SolidColorBrush CreateBrush(string value, string fallback, double opacityMultiplier = 1d)
        {
            Color color;
            try
            { color = (Color)ColorConverter.ConvertFromString(value); }
            catch
            { color = (Color)ColorConverter.ConvertFromString(fallback); }

            color.A = (byte)Math.Clamp(color.A * opacityMultiplier, 0d, 255d);
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// A 64-bit process (pointer size 8) calls the Ptr entry point; a 32-bit process uses
        /// GetWindowLongW, since user32 exports the Ptr names only in 64-bit builds.
        /// </summary>
        private static System.IntPtr GetWindowLongPtr(System.IntPtr hwnd, int index)
        {
            if (System.IntPtr.Size == 8)
                return GetWindowLongPtr64(hwnd, index);
            return new System.IntPtr(GetWindowLong32(hwnd, index));
        }

        /// <summary>
        /// Uses the same pointer-size switch as GetWindowLongPtr; the 32-bit path narrows the style
        /// to an int.
        /// </summary>
        private static System.IntPtr SetWindowLongPtr(System.IntPtr hwnd, int index, System.IntPtr newStyle)
        {
            if (System.IntPtr.Size == 8)
                return SetWindowLongPtr64(hwnd, index, newStyle);
            return new System.IntPtr(SetWindowLong32(hwnd, index, newStyle.ToInt32()));
        }

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
        private static extern System.IntPtr GetWindowLongPtr64(System.IntPtr handle, int index);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
        private static extern int GetWindowLong32(System.IntPtr handle, int index);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
        private static extern System.IntPtr SetWindowLongPtr64(System.IntPtr handle, int index, System.IntPtr newStyle);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
        private static extern int SetWindowLong32(System.IntPtr handle, int index, int newStyle);
    }
}
