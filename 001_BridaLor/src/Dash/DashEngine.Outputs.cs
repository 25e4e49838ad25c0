using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace BridaLor.Dash;

/// <summary>
/// The WPF side of DashEngine: discovery of the outputs, the start of the Dash area and the idle
/// screen sent to a VoCore screen.
/// </summary>
public sealed partial class DashEngine
{
    private Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;

    /// <summary>
    /// Called once by App on the UI thread: finds the outputs, lets the hotkeys act (on the UI
    /// thread) and starts the output when auto-start is on.
    /// </summary>
    public void Start()
    {
        _dispatcher = Dispatcher.CurrentDispatcher;
        _input.InputPressed += pressed => _dispatcher.BeginInvoke(() => HandleInput(pressed));
        RefreshOutputs();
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
