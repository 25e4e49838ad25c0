using System.Windows.Media;
using System.Windows.Media.Imaging;
using Forms = System.Windows.Forms;

namespace DalraTor;

/// <summary>
/// The program screen for the broadcast output: a transparent choice first, then every monitor,
/// captured through DXGI desktop duplication and scaled to fit the output size.
/// </summary>
internal sealed class BroadcastScreenCapture : IDisposable
{
    private readonly DxgiBroadcastScreenCapture _capture = new();

    public static List<BroadcastScreenSource> GetSources()
    {
        var sources = new List<BroadcastScreenSource> { new() { Id = "transparent", Label = "Transparent (nur Overlay)", IsTransparent = true } };
        var number = 1;
        foreach (var screen in Forms.Screen.AllScreens)
            sources.Add(new BroadcastScreenSource
            {
                Id = screen.DeviceName,
                DeviceName = screen.DeviceName,
                Label = $"Bildschirm {number++} · {screen.Bounds.Width}×{screen.Bounds.Height}{(screen.Primary ? " · Haupt" : "")}"
            });
        return sources;
    }

    /// <summary>Null for the transparent source, or while no frame has arrived yet.</summary>
    public BitmapSource? Capture(BroadcastScreenSource? source, int width, int height)
    {
        if (source is null || source.IsTransparent) return null;
        var frame = _capture.Capture(source);
        if (frame is null || frame.PixelWidth == 0 || frame.PixelHeight == 0) return null;
        var scale = Math.Min((double)width / frame.PixelWidth, (double)height / frame.PixelHeight);
        // The duplication keeps writing into its bitmap, so a copy is scaled and frozen.
        var scaled = new TransformedBitmap(frame.Clone(), new ScaleTransform(scale, scale));
        scaled.Freeze();
        return scaled;
    }

    public void Dispose() => _capture.Dispose();
}
