/*
 * Puts a window picker, a start/stop button and a crop toggle in a horizontal panel, and drives a
 * timer that grabs the chosen window through GDI and passes each frame to listeners. Each tick
 * draws the window with PrintWindow into a memory bitmap and copies it into a WPF BitmapSource.
 * The frame is then cut to the stored fractional crop unless crop editing is on, frozen, and
 * raised through FrameChanged. The caller owns the preview Image, and this view only subscribes to
 * its left-button events, turning a drag into a new crop that is written to the crop file. Dispose
 * stops the timer and removes those handlers.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BridaLor.Services;

namespace BridaLor.Views;

/// <summary>
/// Captures one chosen desktop window (PrintWindow) about 30 times a second and hands each frame,
/// cut to the saved crop, to the Broadcast workspace. While the crop is edited the full window is
/// shown and a rectangle dragged on the preview image becomes the new crop, kept as fractions of
/// the window in the crop file.
/// </summary>
public sealed class WindowLiveView : StackPanel, IDisposable
{
    /// <summary>
    /// Values are fractions of the captured window's size, from 0 to 1, so a crop still fits after
    /// the window is resized; (0,0,1,1) means no crop.
    /// </summary>
    private sealed record Crop(double X, double Y, double Width, double Height);

    private readonly string _cropPath;
    private readonly Image _preview;
    private readonly ComboBox _windows = new() { MinWidth = 260, Margin = new Thickness(0, 0, 6, 0) };
    private readonly Button _start = new() { Content = LocalizationService.Get("BroadcastCapture_Start") };
    private readonly System.Windows.Controls.Primitives.ToggleButton _cropToggle = new() { Content = LocalizationService.Get("BroadcastCapture_Crop"), Margin = new Thickness(6, 0, 0, 0) };
    /// <summary>
    /// At 33 ms the timer fires roughly 30 times a second; ticks run on the UI thread, so each
    /// capture shares that thread with the rest of the interface.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(33) };
    private Crop _crop = new(0, 0, 1, 1);
    /// <summary>
    /// Holds IntPtr.Zero while stopped, which makes CaptureWindow return null.
    /// </summary>
    private IntPtr _window;
    /// <summary>
    /// Set only between a left press and its release on the preview while crop editing is on, and
    /// null otherwise.
    /// </summary>
    private Point? _dragStart;

    public event Action<BitmapSource?>? FrameChanged;
    public event Action<bool>? CropEditingChanged;

    public WindowLiveView(string cropJson, Image preview)
    {
        _cropPath = cropJson;
        _preview = preview;
        Orientation = Orientation.Horizontal;
        try
        {
            // A missing, unreadable or zero-sized saved crop leaves the full-window default in
            // place; exceptions are logged rather than thrown, so the view is still built.
            if (File.Exists(_cropPath) && JsonSerializer.Deserialize<Crop>(File.ReadAllText(_cropPath)) is { Width: > 0, Height: > 0 } saved)
                _crop = saved;
        }
        catch (Exception ex) { DebugLogger.Log("Broadcast crop not loaded: " + ex.Message); }
        // The list is rebuilt each time the drop-down opens, so it shows windows opened or closed
        // since the last look.
        _windows.DropDownOpened += (_, _) => _windows.ItemsSource = ListWindows();
        _start.Click += (_, _) => Toggle();
        _cropToggle.Checked += (_, _) => CropEditingChanged?.Invoke(true);
        _cropToggle.Unchecked += (_, _) => CropEditingChanged?.Invoke(false);
        _timer.Tick += (_, _) => CaptureFrame();
        _preview.MouseLeftButtonDown += Preview_MouseLeftButtonDown;
        _preview.MouseLeftButtonUp += Preview_MouseLeftButtonUp;
        Children.Add(_windows);
        Children.Add(_start);
        Children.Add(_cropToggle);
    }

    /// <summary>
    /// Switches between capturing and stopped. Stopping sends a null frame so listeners can clear
    /// their display, and starting does nothing unless a window is selected.
    /// </summary>
    private void Toggle()
    {
        if (_timer.IsEnabled)
        {
            _timer.Stop();
            _window = IntPtr.Zero;
            _start.Content = LocalizationService.Get("BroadcastCapture_Start");
            FrameChanged?.Invoke(null);
            return;
        }
        if (_windows.SelectedItem is not WindowItem item) return;
        _window = item.Handle;
        _start.Content = LocalizationService.Get("BroadcastCapture_Stop");
        _timer.Start();
    }

    private void CaptureFrame()
    {
        var frame = CaptureWindow(_window);
        // If the handle is still a window, the tick is simply skipped and capture carries on;
        // Toggle runs only for a handle that no longer exists.
        if (frame is null)
        {
            // The window was closed or minimised away.
            if (!IsWindow(_window)) Toggle();
            return;
        }
        // While editing, the whole window is sent so the user drags over all of it, and a
        // full-window crop skips the copy.
        if (_cropToggle.IsChecked != true && _crop is not { X: 0, Y: 0, Width: 1, Height: 1 })
        {
            // For example, a crop of (0.25,0.5,0.5,0.5) on an 800x600 frame gives a 400x300 rect
            // at (200,300); width and height are at least one pixel.
            var rect = new Int32Rect((int)(_crop.X * frame.PixelWidth), (int)(_crop.Y * frame.PixelHeight),
                Math.Max(1, (int)(_crop.Width * frame.PixelWidth)), Math.Max(1, (int)(_crop.Height * frame.PixelHeight)));
            // The rect is trimmed to the frame's edges, and if nothing remains the uncropped frame
            // is used.
            rect.Width = Math.Min(rect.Width, frame.PixelWidth - rect.X);
            rect.Height = Math.Min(rect.Height, frame.PixelHeight - rect.Y);
            if (rect.Width > 0 && rect.Height > 0) frame = new CroppedBitmap(frame, rect);
        }
        // Freezing makes the bitmap read-only, so listeners can keep it or hand it to other
        // threads.
        frame.Freeze();
        FrameChanged?.Invoke(frame);
    }

    private void Preview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_cropToggle.IsChecked != true) return;
        _dragStart = e.GetPosition(_preview);
        // Capturing the mouse makes the release reach the preview even if the pointer leaves it
        // during the drag.
        _preview.CaptureMouse();
        e.Handled = true;
    }

    private void Preview_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_dragStart is not { } start) return;
        _dragStart = null;
        _preview.ReleaseMouseCapture();
        var end = e.GetPosition(_preview);
        // Positions are divided by the preview's rendered size to get fractions, so a preview that
        // has not been laid out changes nothing.
        double width = _preview.ActualWidth, height = _preview.ActualHeight;
        if (width <= 0 || height <= 0) return;
        // For example, a drag from (300,50) to (100,250) on a 400x400 preview gives x 0.25, y
        // 0.125, w 0.5 and h 0.5; w and h are capped so the crop never passes the right or bottom
        // edge.
        var x = Math.Clamp(Math.Min(start.X, end.X) / width, 0, 1);
        var y = Math.Clamp(Math.Min(start.Y, end.Y) / height, 0, 1);
        var w = Math.Min(1 - x, Math.Abs(end.X - start.X) / width);
        var h = Math.Min(1 - y, Math.Abs(end.Y - start.Y) / height);
        // A click without a drag resets the crop to the whole window.
        _crop = w < 0.02 || h < 0.02 ? new Crop(0, 0, 1, 1) : new Crop(x, y, w, h);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_cropPath)!);
            File.WriteAllText(_cropPath, JsonSerializer.Serialize(_crop));
        }
        catch (Exception ex) { DebugLogger.Log("Broadcast crop not saved: " + ex.Message); }
        // Unchecking raises CropEditingChanged(false), and the next tick applies the new crop.
        _cropToggle.IsChecked = false;
        e.Handled = true;
    }

    /// <summary>
    /// ToString supplies the text the ComboBox shows for each item.
    /// </summary>
    private sealed record WindowItem(IntPtr Handle, string Title)
    {
        public override string ToString() => Title;
    }

    private static List<WindowItem> ListWindows()
    {
        var windows = new List<WindowItem>();
        // Only visible top-level windows with a non-empty title are kept; returning true lets the
        // enumeration go on.
        EnumWindows((handle, _) =>
        {
            var length = GetWindowTextLength(handle);
            if (length > 0 && IsWindowVisible(handle))
            {
                // The extra character leaves room for the terminating null that GetWindowText
                // writes.
                var title = new StringBuilder(length + 1);
                GetWindowText(handle, title, title.Capacity);
                windows.Add(new WindowItem(handle, title.ToString()));
            }
            return true;
        }, IntPtr.Zero);
        return windows;
    }

    private static BitmapSource? CaptureWindow(IntPtr window)
    {
        // The size is taken from the window's outer rectangle in screen pixels.
        if (window == IntPtr.Zero || !GetWindowRect(window, out var rect)) return null;
        int width = rect.Right - rect.Left, height = rect.Bottom - rect.Top;
        if (width <= 0 || height <= 0) return null;
        // The screen DC only serves as a template for a compatible memory DC and bitmap, and the
        // finally block releases all three on every path.
        var screen = GetDC(IntPtr.Zero);
        var memory = CreateCompatibleDC(screen);
        var bitmap = CreateCompatibleBitmap(screen, width, height);
        var old = SelectObject(memory, bitmap);
        try
        {
            // 2 = PW_RENDERFULLCONTENT, which also captures hardware-accelerated content.
            if (!PrintWindow(window, memory, 2)) return null;
            // The memory DC gets its original object back before the bitmap is copied into a WPF
            // source, after which the handle is deleted in finally.
            SelectObject(memory, old);
            return Imaging.CreateBitmapSourceFromHBitmap(bitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        }
        finally
        {
            DeleteObject(bitmap);
            DeleteDC(memory);
            ReleaseDC(IntPtr.Zero, screen);
        }
    }

    /// <summary>
    /// Unlike stopping with the button, this raises no null frame; it only halts ticks and detaches
    /// from the caller's preview.
    /// </summary>
    public void Dispose()
    {
        _timer.Stop();
        _window = IntPtr.Zero;
        _preview.MouseLeftButtonDown -= Preview_MouseLeftButtonDown;
        _preview.MouseLeftButtonUp -= Preview_MouseLeftButtonUp;
    }

    /// <summary>
    /// Matches the native RECT layout that GetWindowRect fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect { public int Left, Top, Right, Bottom; }
    private delegate bool EnumWindowsProc(IntPtr handle, IntPtr parameter);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr handle, StringBuilder text, int count);
    [DllImport("user32.dll")] private static extern int GetWindowTextLength(IntPtr handle);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr handle);
    [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr handle);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr handle, out NativeRect rect);
    [DllImport("user32.dll")] private static extern bool PrintWindow(IntPtr handle, IntPtr dc, uint flags);
    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr handle);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr handle, IntPtr dc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleBitmap(IntPtr dc, int width, int height);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr handle);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr handle);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
}
