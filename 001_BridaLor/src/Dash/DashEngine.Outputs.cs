using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BridaLor.Vision;
using BridaLor.Vision.Chat;
using BridaLor.Vision.Telemetry;
using BridaLor.Vision.TrackMap;
using WinForms = System.Windows.Forms;

namespace BridaLor.Dash;

/// <summary>
/// The WPF side of DashEngine: discovery of the outputs, the running output (a window on a screen,
/// the preview window, or frames to a VoCore USB screen), the track map and stream chat that the
/// placed widgets show, and the idle screen sent to a VoCore screen.
/// </summary>
public sealed partial class DashEngine
{
    private const int MaxChatMessages = 50;
    private readonly TrackMapCalculator _trackMapCalculator = new();
    private readonly StreamChatClient _chat = new();
    private readonly List<StreamChatMessage> _chatMessages = new();
    private Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    private volatile bool _trackMapPlaced;
    private bool _chatRunning;
    private DashOutputTarget? _runningTarget;
    private Window? _outputWindow;
    private Canvas? _outputCanvas;
    private DashVoCoreDevice? _vocore;
    private DispatcherTimer? _frameTimer;

    public TrackMapSnapshot TrackMap { get; private set; } = TrackMapSnapshot.Disconnected;

    /// <summary>
    /// Called once by App on the UI thread: finds the outputs, lets the hotkeys act (on the UI
    /// thread) and starts the output when auto-start is on.
    /// </summary>
    public void Start()
    {
        _dispatcher = Dispatcher.CurrentDispatcher;
        _input.InputPressed += pressed => _dispatcher.BeginInvoke(() => HandleInput(pressed));
        _chat.MessageReceived += message =>
        {
            lock (_chatMessages)
            {
                _chatMessages.Add(message);
                if (_chatMessages.Count > MaxChatMessages) _chatMessages.RemoveAt(0);
            }
        };
        RefreshOutputs();
        ShowActivePage();
        if (Settings.AutoStartOutput) SetOutputEnabled(true);
    }

    public void RefreshOutputs()
    {
        try
        {
            OutputTargets = new DashDisplayDiscoveryService().Discover();
        }
        catch (Exception ex)
        {
            Services.DebugLogger.Log($"Dash output discovery failed: {ex.Message}");
        }
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Sends the selected output's idle screen to it. False when the output is not a VoCore USB
    /// screen, runs the dashboard, or refuses the frame (LastOutputError then says why).
    /// </summary>
    public bool ApplyIdleScreenToSelectedOutput()
    {
        DashOutputTarget? target = OutputTargets.FirstOrDefault(x => x.Id == Settings.SelectedOutputId);
        if (target is null || IsOutputInUse(target.Id)) return false;
        LastOutputError = string.Empty;
        return SendIdleScreen(target);
    }

    private bool SendIdleScreen(DashOutputTarget target)
    {
        if (!target.Id.StartsWith("vocore:", StringComparison.Ordinal) || target.DevicePath is null)
        {
            LastOutputError = target.IsVoCore ? target.Label : "The idle screen is sent to VoCore USB screens only.";
            return false;
        }

        DashIdleScreenSettings idle = Settings.IdleScreens.TryGetValue(target.Id, out var saved) ? saved : new DashIdleScreenSettings();
        try
        {
            using DashVoCoreDevice? device = DashVoCoreDevice.Open(target.DevicePath);
            if (device is not null &&
                device.SendFrame(Render(DashIdleVisualFactory.Build(idle, target.Width, target.Height), target.Width, target.Height), target.Width, target.Height, target.Layout))
                return true;
            LastOutputError = "The VoCore screen could not be opened.";
        }
        catch (Exception ex)
        {
            LastOutputError = ex.Message;
        }
        return false;
    }

    /// <summary>
    /// Fills the canvas with the active page's widgets at their positions.
    /// </summary>
    public void FillPage(Canvas canvas)
    {
        canvas.Children.Clear();
        foreach (DashWidgetDefinition widget in ActivePage.Widgets) canvas.Children.Add(new DashWidgetControl(widget));
        UpdateWidgets(canvas);
    }

    /// <summary>
    /// Feeds the latest snapshot, track map and chat to the widgets on the canvas.
    /// </summary>
    public void UpdateWidgets(Canvas canvas)
    {
        DashTelemetrySnapshot snapshot = Snapshot;
        StreamChatMessage[] chat;
        lock (_chatMessages) chat = _chatMessages.ToArray();
        foreach (DashWidgetControl control in canvas.Children.OfType<DashWidgetControl>())
        {
            control.UpdateTelemetry(snapshot);
            if (control.Definition.Kind == DashWidgetKind.TrackMap) control.UpdateTrackMap(TrackMap);
            if (control.Definition.Kind == DashWidgetKind.Chat) control.UpdateChat(chat);
        }
    }

    partial void OnFrame(VisionTelemetryFrame frame)
    {
        if (_trackMapPlaced) TrackMap = _trackMapCalculator.Calculate(frame, _session);
    }

    partial void ShowActivePage()
    {
        _trackMapPlaced = ActivePage.Widgets.Any(x => x.Kind == DashWidgetKind.TrackMap);
        // Stream chat is read only while a chat widget is placed, with the Vision chat widget's
        // channels.
        bool chatPlaced = ActivePage.Widgets.Any(x => x.Kind == DashWidgetKind.Chat);
        if (chatPlaced && !_chatRunning) _chat.Start((_settings.Vision ?? new VisionSettings()).GetWidget(VisionWidgetKind.StreamChat));
        else if (!chatPlaced && _chatRunning) _chat.Stop();
        _chatRunning = chatPlaced;
        if (_outputCanvas is not null) FillPage(_outputCanvas);
    }

    partial void StartOutput(string id, ref string? error)
    {
        DashOutputTarget? target = OutputTargets.FirstOrDefault(x => x.Id == id);
        if (target is null)
        {
            error = "The selected output is not connected.";
            return;
        }

        Canvas canvas = new() { Width = target.Width, Height = target.Height, Background = Brushes.Black, ClipToBounds = true };
        if (target.Id.StartsWith("vocore:", StringComparison.Ordinal) && target.DevicePath is not null)
        {
            _vocore = DashVoCoreDevice.Open(target.DevicePath);
            if (_vocore is null)
            {
                error = "The VoCore screen could not be opened.";
                return;
            }
        }
        else if (target.IsVoCore && target.DevicePath is null)
        {
            // The driver-missing entry: a VoCore is attached but has no WinUSB path to draw on.
            error = target.Label;
            return;
        }
        else
        {
            Window window = new()
            {
                Title = "Calnevo Dash · " + target.Label,
                Width = target.Width,
                Height = target.Height,
                Background = Brushes.Black,
                Content = new Viewbox { Child = canvas }
            };
            if (target.Id.StartsWith("screen:", StringComparison.Ordinal))
            {
                System.Drawing.Rectangle? bounds = WinForms.Screen.AllScreens.FirstOrDefault(x => x.DeviceName == target.DevicePath)?.Bounds;
                if (bounds is not { } screen)
                {
                    error = "The selected screen is not connected.";
                    return;
                }
                window.WindowStyle = WindowStyle.None;
                window.ResizeMode = ResizeMode.NoResize;
                window.ShowInTaskbar = false;
                window.Topmost = true;
                window.Left = screen.Left;
                window.Top = screen.Top;
                window.Width = screen.Width;
                window.Height = screen.Height;
            }
            // Closing the window by hand turns the output off.
            window.Closed += (_, _) =>
            {
                if (_outputWindow != window) return;
                _outputWindow = null;
                SetOutputEnabled(false);
            };
            _outputWindow = window;
            window.Show();
        }

        _runningTarget = target;
        _outputCanvas = canvas;
        FillPage(canvas);
        _frameTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(33), DispatcherPriority.Render, (_, _) => RenderFrame(), _dispatcher);
        _frameTimer.Start();
    }

    partial void StopOutput()
    {
        _frameTimer?.Stop();
        _frameTimer = null;
        Window? window = _outputWindow;
        _outputWindow = null;
        window?.Close();
        _outputCanvas = null;
        if (_vocore is not null && _runningTarget is not null)
        {
            _vocore.Dispose();
            _vocore = null;
            // A VoCore screen shows its idle screen again while no dashboard runs on it.
            SendIdleScreen(_runningTarget);
        }
        _runningTarget = null;
    }

    private void RenderFrame()
    {
        if (_outputCanvas is null || _runningTarget is not { } target) return;
        UpdateWidgets(_outputCanvas);
        if (_vocore is null) return;
        bool sent;
        try
        {
            sent = _vocore.SendFrame(Render(_outputCanvas, target.Width, target.Height), target.Width, target.Height, target.Layout);
        }
        catch (Exception ex)
        {
            Services.DebugLogger.Log($"VoCore frame failed: {ex.Message}");
            sent = false;
        }
        if (sent) return;
        SetOutputEnabled(false);
        LastOutputError = "The VoCore screen stopped answering.";
    }

    /// <summary>
    /// Lays the element out at the given size and renders it to BGRA32 pixels.
    /// </summary>
    private static byte[] Render(FrameworkElement element, int width, int height)
    {
        element.Measure(new Size(width, height));
        element.Arrange(new Rect(0, 0, width, height));
        element.UpdateLayout();
        RenderTargetBitmap bitmap = new(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(element);
        byte[] pixels = new byte[width * height * 4];
        bitmap.CopyPixels(pixels, width * 4, 0);
        return pixels;
    }
}
