/*
 * Shows a low-fuel warning banner when the fuel percentage or the estimated laps left reach
 * configured thresholds, and hides it otherwise. UpdateSnapshot decides visibility from each
 * reading. Dismiss hides the banner until the warning condition clears, ShowTest forces it visible
 * for four seconds, and edit mode keeps it shown so it can be dragged and resized. Outside edit
 * mode, Win32 extended styles make it click-through and non-activating; they are reapplied when
 * the handle is created and whenever edit mode changes.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using BridaLor.Vision.Fuel;

namespace BridaLor.Vision.Overlay
{
    public partial class FuelWarningOverlayWindow : Window
    {
        private const int GwlExStyle = -20;
        private const long WsExTransparent = 0x20L;
        private const long WsExToolWindow = 0x80L;
        private const long WsExNoActivate = 0x8000000L;

        private bool _isEditMode;
        private bool _isResizing;
        private System.Windows.Point _resizeStart;
        private double _resizeStartWidth;
        private double _resizeStartHeight;
        /// <summary>
        /// End of the current test display; MinValue means no test is running. Visibility is only
        /// re-evaluated by UpdateSnapshot, SetEditMode or Dismiss, so an expired test stays on
        /// screen until one of them runs.
        /// </summary>
        private System.DateTime _testUntilUtc = System.DateTime.MinValue;
        /// <summary>
        /// Set by Dismiss and cleared by the first reading without a warning, so a dismissed
        /// warning reappears only after the fuel condition has ended and returned.
        /// </summary>
        private bool _dismissedUntilClear;

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
        private static extern System.IntPtr GetWindowLongPtr64(System.IntPtr hWnd, int index);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
        private static extern int GetWindowLong32(System.IntPtr hWnd, int index);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
        private static extern System.IntPtr SetWindowLongPtr64(System.IntPtr hWnd, int index, System.IntPtr value);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
        private static extern int SetWindowLong32(System.IntPtr hWnd, int index, int value);

        public event System.Action? BoundsChanged;

        public FuelWarningOverlayWindow()
        {
            InitializeComponent();
            SourceInitialized += (_, _) => ApplyExtendedWindowStyle();
        }

        /// <summary>
        /// The warning colour, or its fallback when it does not parse, is used for the text,
        /// accent, handle and border; background and corners come from the theme.
        /// </summary>
        public void ApplySettings(VisionWidgetSettings widget, VisionThemeSettings theme)
        {
            Brush brush = CreateBrush(widget.FuelWarningColor, "#FFFFC857");
            WarningText.Foreground = brush;
            AccentBar.Background = brush;
            ResizeHandle.Background = brush;
            WarningCard.BorderBrush = brush;
            WarningCard.Background = CreateBrush(theme.BackgroundColor, "#E612151B", theme.Opacity);
            WarningCard.CornerRadius = new System.Windows.CornerRadius(theme.CornerRadius);
            WarningText.Text = ResolveMessage(widget);
        }

        /// <summary>
        /// Entering edit mode always shows the window; leaving it hides the window unless a test is
        /// still running. An active, undismissed warning shows again on the next UpdateSnapshot.
        /// </summary>
        public void SetEditMode(bool enabled, VisionWidgetSettings widget)
        {
            _isEditMode = enabled;
            ResizeHandle.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            WarningDetailText.Text = enabled ? "FUEL WARNING · EDIT" : string.Empty;
            if (enabled)
                Show();
            else if (System.DateTime.UtcNow >= _testUntilUtc)
                Hide();
            ApplyExtendedWindowStyle();
        }

        public void UpdateSnapshot(FuelSnapshot snapshot, VisionWidgetSettings widget)
        {
            // Thresholds are clamped before comparing: a percent setting of 0 becomes 1, so the
            // warning fires at 1% or less, and the laps threshold stays within 0.1..100. Neither
            // check fires while disconnected, and the laps check also needs consumption data.
            bool byPercent = widget.FuelWarningByPercent && snapshot.IsConnected &&
                snapshot.FuelLevelPercent <= System.Math.Clamp(widget.FuelWarningPercent, 1, 100);
            bool byLaps = widget.FuelWarningByLaps && snapshot.IsConnected &&
                snapshot.HasConsumptionData &&
                snapshot.FuelLapsRemaining <= System.Math.Clamp(widget.FuelWarningLaps, 0.1, 100);
            bool testing = System.DateTime.UtcNow < _testUntilUtc;
            bool warning = byPercent || byLaps;
            if (!warning)
                _dismissedUntilClear = false;

            WarningText.Text = ResolveMessage(widget);
            // Detail line priority is the edit marker, then laps left, then percent left, then
            // TEST during a test: at 1.8 laps left it shows "1.8 LAPS LEFT" even if the percent
            // check also fired.
            WarningDetailText.Text = _isEditMode ? "FUEL WARNING · EDIT"
                : (byLaps ? $"{snapshot.FuelLapsRemaining:0.0} LAPS LEFT"
                    : (byPercent ? $"{snapshot.FuelLevelPercent:0} % FUEL LEFT" : (testing ? "TEST" : string.Empty)));

            // Edit mode or a running test shows the window regardless of dismissal; a real warning
            // shows only while not dismissed.
            if (_isEditMode || (warning && !_dismissedUntilClear) || testing)
                Show();
            else
                Hide();
        }

        /// <summary>
        /// The test stays visible until the next UpdateSnapshot or SetEditMode after the four
        /// seconds, or until Dismiss.
        /// </summary>
        public void ShowTest(VisionWidgetSettings widget)
        {
            _testUntilUtc = System.DateTime.UtcNow.AddSeconds(4);
            WarningText.Text = ResolveMessage(widget);
            WarningDetailText.Text = "TEST";
            Show();
        }

        /// <summary>
        /// Also ends a running test, so later readings keep the window hidden until a new warning;
        /// in edit mode the window stays visible.
        /// </summary>
        public void Dismiss()
        {
            _dismissedUntilClear = true;
            _testUntilUtc = System.DateTime.MinValue;
            if (!_isEditMode)
                Hide();
        }

        /// <summary>
        /// A blank or whitespace-only message falls back to "LOW FUEL"; any other message is
        /// trimmed.
        /// </summary>
        private static string ResolveMessage(VisionWidgetSettings widget)
        {
            return string.IsNullOrWhiteSpace(widget.FuelWarningMessage)
                ? "LOW FUEL"
                : widget.FuelWarningMessage.Trim();
        }

        private void WarningCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!_isEditMode || e.ChangedButton != MouseButton.Left)
                return;
            DragMove();
            BoundsChanged?.Invoke();
        }

        /// <summary>
        /// Captures the mouse so the resize follows the pointer even outside the handle.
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
        /// Size follows pointer travel since mouse-down, floored at MinWidth/MinHeight, and only
        /// while the left button stays pressed.
        /// </summary>
        private void ResizeHandle_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isResizing || e.LeftButton != MouseButtonState.Pressed)
                return;
            Point current = e.GetPosition(this);
            Width = System.Math.Max(MinWidth, _resizeStartWidth + current.X - _resizeStart.X);
            Height = System.Math.Max(MinHeight, _resizeStartHeight + current.Y - _resizeStart.Y);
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
        /// A null value parses the fallback directly, and an unparsable value falls back through
        /// the catch; alpha is then scaled by opacity and clamped to 0..255.
        /// </summary>
        private static SolidColorBrush CreateBrush(string value, string fallback, double opacity = 1)
        {
            Color color;
            try { color = (Color)ColorConverter.ConvertFromString(value ?? fallback); }
            catch { color = (Color)ColorConverter.ConvertFromString(fallback); }
            color.A = (byte)System.Math.Clamp(color.A * opacity, 0, 255);
            return new SolidColorBrush(color);
        }

        /// <summary>
        /// Always adds the tool-window flag, then sets or clears the click-through and no-activate
        /// flags by edit mode, keeping all other bits.
        /// </summary>
        private void ApplyExtendedWindowStyle()
        {
            nint handle = new WindowInteropHelper(this).Handle;
            if (handle == System.IntPtr.Zero)
                return;
            long style = GetWindowLongPtr(handle, GwlExStyle).ToInt64();
            style |= WsExToolWindow;
            if (_isEditMode)
            {
                style &= ~(WsExTransparent | WsExNoActivate);
            }
            else
            {
                style |= WsExTransparent | WsExNoActivate;
            }
            SetWindowLongPtr(handle, GwlExStyle, new System.IntPtr(style));
        }

        /// <summary>
        /// Chooses the 64-bit or 32-bit user32 entry point by pointer size.
        /// </summary>
        private static System.IntPtr GetWindowLongPtr(System.IntPtr hWnd, int index)
        {
            return System.IntPtr.Size == 8 ? GetWindowLongPtr64(hWnd, index) : new System.IntPtr(GetWindowLong32(hWnd, index));
        }

        private static System.IntPtr SetWindowLongPtr(System.IntPtr hWnd, int index, System.IntPtr value)
        {
            return System.IntPtr.Size == 8 ? SetWindowLongPtr64(hWnd, index, value) : new System.IntPtr(SetWindowLong32(hWnd, index, value.ToInt32()));
        }
    }
}
