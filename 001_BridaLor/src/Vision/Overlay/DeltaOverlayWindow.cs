/*
 * A WPF overlay window that shows a lap-time delta bar. ApplySettings restyles it from the theme
 * and widget settings, and UpdateSnapshot writes the delta text, the coloured bars and the
 * best/current lap line from each DeltaSnapshot. Outside edit mode, Win32 extended styles make the
 * window click-through and non-activating. SetEditMode clears those styles so the card can be
 * dragged and the handle can resize it, and BoundsChanged fires after either ends. The style is
 * first applied on SourceInitialized, because the window handle is zero before then, and is
 * reapplied on every edit-mode change.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using BridaLor.Vision.Delta;

namespace BridaLor.Vision.Overlay
{
    public partial class DeltaOverlayWindow : Window
    {
        /// <summary>
        /// Standard Win32 index for the extended window style, followed by the WS_EX_TRANSPARENT,
        /// WS_EX_TOOLWINDOW and WS_EX_NOACTIVATE bits.
        /// </summary>
        private const int GwlExStyle = -20;
        private const long WsExTransparent = 0x20L;
        private const long WsExToolWindow = 0x80L;
        private const long WsExNoActivate = 0x08000000L;

        private bool _isEditMode;

        private bool _isResizing;
        private Point _resizeStart;
        private double _resizeStartWidth;
        private double _resizeStartHeight;
        private readonly VisionWindowShapeEditor _shapeEditor;
        /// <summary>
        /// -1 is below the lowest clamped scale of 0.5, so the first ApplyFontScale call always
        /// installs a transform.
        /// </summary>
        private double _appliedFontScale = -1;

        public DeltaOverlayWindow()
        {
            InitializeComponent();
            _shapeEditor = new VisionWindowShapeEditor(this, OverlayCard, RootContentGrid, VisionWidgetKind.DeltaBar);

            SourceInitialized += SourceInitializedHandler;
        }

        public event Action? BoundsChanged;

        public void ApplySettings(VisionSettings settings)
        {
            var theme = settings.GetThemeForWidget(VisionWidgetKind.DeltaBar);
            var widget = settings.GetWidget(VisionWidgetKind.DeltaBar);

            VisionOverlayThemeResources.Apply(this, theme, widget);

            // In transparent-background mode the card, header and footer backgrounds go
            // transparent, and the border and header row are also forced off below.
            OverlayCard.Background = widget.DeltaTransparentBackground
                ? Brushes.Transparent
                : CreateBrush(theme.BackgroundColor, "#E612151B", theme.Opacity);
            // The border uses the muted text colour at 35% of its alpha.
            OverlayCard.BorderBrush = CreateBrush(theme.MutedTextColor, "#594C5868", 0.35);
            OverlayCard.BorderThickness = widget.ShowBorder && !widget.DeltaTransparentBackground ? new Thickness(theme.BorderThickness) : new Thickness(0);
            OverlayCard.CornerRadius = new CornerRadius(theme.CornerRadius);

            HeaderRow.Height = widget.ShowHeader && !widget.DeltaTransparentBackground ? new GridLength(48) : new GridLength(0);
            HeaderGrid.Background = widget.DeltaTransparentBackground
                ? Brushes.Transparent
                : CreateBrush(theme.HeaderBackgroundColor, "#F21D222B", theme.Opacity);
            FooterGrid.Background = widget.DeltaTransparentBackground
                ? Brushes.Transparent
                : CreateBrush(theme.FooterBackgroundColor, "#B91D222B", theme.Opacity);
            // The footer row follows only the lap-times flag, independent of transparency.
            FooterRow.Height = widget.DeltaShowLapTimes ? new GridLength(22) : new GridLength(0);
            FooterGrid.Visibility = widget.DeltaShowLapTimes ? Visibility.Visible : Visibility.Collapsed;

            AccentBar.Background = CreateBrush(theme.AccentColor, "#FFFF3D2E");
            EditBadge.Background = CreateBrush(theme.AccentColor, "#FFFF3D2E", 0.8);
            ResizeHandle.Background = CreateBrush(theme.AccentColor, "#FFFF3D2E", 0.75);

            // The font family is recreated only when the name differs ignoring case, so an
            // unchanged theme keeps the existing FontFamily.
            if (!FontFamily.Source.Equals(theme.FontFamily, StringComparison.OrdinalIgnoreCase))
            {
                FontFamily = VisionFontCatalog.Create(theme.FontFamily);
            }

            ApplyFontScale(theme.FontScale);

            // The shape editor gets the same effective border thickness as the card: zero whenever
            // the border is hidden or the background is transparent.
            _shapeEditor.Apply(
                widget,
                OverlayCard.BorderBrush,
                widget.ShowBorder && !widget.DeltaTransparentBackground ? theme.BorderThickness : 0,
                AccentBar.Background);
            Opacity = 1;
        }

        private void ApplyFontScale(double scale)
        {
            // Example: a theme scale of 3.0 becomes 2.5, and 0.2 becomes 0.5.
            scale = Math.Clamp(scale, 0.5, 2.5);
            // An effectively unchanged scale returns early and leaves the current LayoutTransform
            // in place.
            if (Math.Abs(_appliedFontScale - scale) < 0.001)
            {
                return;
            }
            _appliedFontScale = scale;
            RootContentGrid.LayoutTransform = new System.Windows.Media.ScaleTransform(scale, scale);
        }

        public void UpdateSnapshot(DeltaSnapshot snapshot, VisionSettings settings)
        {
            // When disconnected, the method returns before the best-lap logic, and the delta text
            // keeps whatever foreground it last had.
            if (!snapshot.IsConnected)
            {
                DeltaValueText.Text = "—";
                BestLapText.Text = Services.LocalizationService.CurrentLanguage == "en"
                    ? "BEST — · Waiting for iRacing"
                    : "BEST — · Warte auf iRacing";
                ImprovementBar.Width = 0;
                LossBar.Width = 0;
                return;
            }

            // An invalid snapshot blanks only the delta and bars, then falls through so the
            // best-lap line still updates.
            if (!snapshot.IsValid)
            {
                DeltaValueText.Text = "—";
                ImprovementBar.Width = 0;
                LossBar.Width = 0;
            }
            else
            {
                // The three format sections give "+0.123" for 0.1234, "-0.123" for -0.1234 and
                // "0.000" for zero.
                DeltaValueText.Text = $"{snapshot.DeltaSeconds:+0.000;-0.000;0.000}";
                // Improving shows the positive brush. A delta above 0.0005 s, roughly what
                // displays as +0.001 or more, shows the negative brush. Anything else uses the
                // plain text brush.
                DeltaValueText.Foreground = snapshot.IsImproving ? (System.Windows.Media.Brush)Resources["VisionPositiveBrush"] : snapshot.DeltaSeconds > 0.0005 ? (System.Windows.Media.Brush)Resources["VisionNegativeBrush"] : (System.Windows.Media.Brush)Resources["VisionTextBrush"];
                // The fill fraction is |delta| / 2 clamped to 0..1, so 2 s or more fills the bar.
                // It is multiplied by half of (width − 24), with a floor of 50. Example: width 424
                // and delta −0.5 give 0.25 × 200 = 50.
                double barWidth = Math.Clamp(Math.Abs(snapshot.DeltaSeconds) / 2.0, 0, 1) * Math.Max(50, (ActualWidth - 24) / 2);
                ImprovementBar.Width = snapshot.IsImproving ? barWidth : 0;
                // Both bars can be zero, for instance when the delta is tiny and not improving.
                LossBar.Width = snapshot.DeltaSeconds > 0.0005 ? barWidth : 0;
            }
            // The BEST/CURRENT line appears only once a positive personal best exists. Otherwise a
            // hint is shown in English or German, depending on the current language.
            BestLapText.Text = snapshot.PersonalBestLapSeconds > 0
                ? "BEST " + FormatLapTime(snapshot.PersonalBestLapSeconds) + " · CURRENT " + FormatLapTime(snapshot.CurrentLapSeconds)
                : Services.LocalizationService.CurrentLanguage == "en"
                    ? "BEST — · complete a valid lap first"
                    : "BEST — · erst eine gültige Runde fahren";
        }

        private static string FormatLapTime(double seconds)
        {
            // Non-positive, NaN and infinite values return a dash before TimeSpan.FromSeconds,
            // which would throw on NaN.
            if (seconds <= 0 || !double.IsFinite(seconds))
            {
                return "—";
            }

            TimeSpan ts = TimeSpan.FromSeconds(seconds);
            // Example: 83.456 gives "1:23.456", and 3725.5 gives "1:02:05.500".
            return ts.TotalHours >= 1 ? ts.ToString(@"h\:mm\:ss\.fff") : ts.ToString(@"m\:ss\.fff");
        }

        public void SetEditMode(bool enabled)
        {
            _isEditMode = enabled;
            _shapeEditor.SetEditMode(enabled);
            EditBadge.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            ResizeHandle.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            ApplyExtendedWindowStyle();
        }

        public void SetHostApplicationActive(bool isActive)
        {
            // Topmost is dropped while the host application is active and restored when it is not.
            Topmost = !isActive;
        }

        private void SourceInitializedHandler(object? sender, EventArgs e)
        {
            ApplyExtendedWindowStyle();
        }

        private void ApplyExtendedWindowStyle()
        {
            IntPtr handle = new WindowInteropHelper(this).Handle;
            // Before SourceInitialized there is no handle yet, so nothing is done;
            // SourceInitializedHandler applies the style once the handle exists.
            if (handle == IntPtr.Zero)
            {
                return;
            }

            long style = GetWindowLongPtr(handle, GwlExStyle).ToInt64();
            // WS_EX_TOOLWINDOW is set in both modes, which keeps the window out of the taskbar and
            // Alt+Tab.
            style |= WsExToolWindow;

            if (_isEditMode)
            {
                // Clearing transparent and no-activate lets the window receive clicks and focus so
                // it can be dragged and resized.
                style &= ~WsExTransparent;
                style &= ~WsExNoActivate;
            }
            else
            {
                // Outside edit mode, mouse input passes through the window and it never takes
                // focus.
                style |= WsExTransparent;
                style |= WsExNoActivate;
            }

            SetWindowLongPtr(handle, GwlExStyle, new IntPtr(style));
        }

        private void OverlayCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, hence the pressed check alongside
            // the edit-mode check.
            if (!_isEditMode || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            // DragMove blocks until the button is released, so BoundsChanged fires once, after the
            // drag finishes.
            DragMove();
            BoundsChanged?.Invoke();
        }

        private void ResizeHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!_isEditMode)
            {
                return;
            }

            _isResizing = true;
            // The start point and size are recorded so each MouseMove computes the size from a
            // fixed origin rather than accumulating deltas.
            _resizeStart = e.GetPosition(this);
            _resizeStartWidth = ActualWidth;
            _resizeStartHeight = ActualHeight;
            // Capturing the mouse keeps MouseMove and MouseLeftButtonUp arriving on the handle
            // even when the pointer leaves it.
            ResizeHandle.CaptureMouse();
            e.Handled = true;
        }

        private void ResizeHandle_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isResizing)
            {
                return;
            }

            Point position = e.GetPosition(this);
            // New size = start size + pointer offset, never below MinWidth or MinHeight. Example:
            // starting at 300 wide and moving 40 px right gives 340.
            Width = Math.Max(MinWidth, _resizeStartWidth + position.X - _resizeStart.X);
            Height = Math.Max(MinHeight, _resizeStartHeight + position.Y - _resizeStart.Y);
            e.Handled = true;
        }

        private void ResizeHandle_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isResizing)
            {
                return;
            }

            _isResizing = false;
            ResizeHandle.ReleaseMouseCapture();
            // BoundsChanged fires once per completed resize, not on every move.
            BoundsChanged?.Invoke();
            e.Handled = true;
        }

        private static SolidColorBrush CreateBrush(string value, string fallback, double opacityMultiplier = 1)
        {
            Color color;
            try
            {
                // Any parse failure falls back to the hard-coded colour. The fallback parse itself
                // is not caught.
                color = (Color)ColorConverter.ConvertFromString(value);
            }
            catch
            {
                color = (Color)ColorConverter.ConvertFromString(fallback);
            }

            // The alpha channel is scaled and truncated. Example: fallback alpha 0xE6 (230) × 0.5
            // gives 115. The clamp keeps multipliers above 1 from overflowing the byte.
            color.A = (byte)Math.Clamp(color.A * opacityMultiplier, 0, 255);
            SolidColorBrush brush = new SolidColorBrush(color);
            // Freezing makes the brush immutable, so it can be shared.
            brush.Freeze();
            return brush;
        }

        private static IntPtr GetWindowLongPtr(IntPtr handle, int index)
        {
            // On 32-bit Windows, user32 exports no GetWindowLongPtrW, so the 32-bit GetWindowLongW
            // is used instead.
            return IntPtr.Size == 8 ? GetWindowLongPtr64(handle, index) : new IntPtr(GetWindowLong32(handle, index));
        }

        private static IntPtr SetWindowLongPtr(IntPtr handle, int index, IntPtr newStyle)
        {
            // On 32-bit, the style is narrowed with ToInt32, which holds the extended-style bits
            // used here.
            return IntPtr.Size == 8
                ? SetWindowLongPtr64(handle, index, newStyle)
                : new IntPtr(SetWindowLong32(handle, index, newStyle.ToInt32()));
        }

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
        private static extern IntPtr GetWindowLongPtr64(IntPtr handle, int index);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
        private static extern int GetWindowLong32(IntPtr handle, int index);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
        private static extern IntPtr SetWindowLongPtr64(IntPtr handle, int index, IntPtr newStyle);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
        private static extern int SetWindowLong32(IntPtr handle, int index, int newStyle);
    }
}
