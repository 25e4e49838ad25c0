using System.Windows.Media;
using System.Windows.Media.Imaging;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace DalraTor;

internal sealed partial class DxgiBroadcastScreenCapture
{
    /// <summary>
    /// Opens desktop duplication for the monitor whose device name the source names: finds its
    /// adapter and output, creates a device on that adapter, and a CPU-readable staging texture and
    /// a bitmap of the monitor's size. Leaves everything null when the monitor is not found.
    /// </summary>
    private void Initialize(BroadcastScreenSource source)
    {
        DisposeResources();
        _factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        for (uint adapterIndex = 0; _factory.EnumAdapters1(adapterIndex, out var adapter).Success; adapterIndex++)
        {
            for (uint outputIndex = 0; adapter.EnumOutputs(outputIndex, out var output).Success; outputIndex++)
            {
                if (string.Equals(output.Description.DeviceName, source.DeviceName, StringComparison.OrdinalIgnoreCase))
                {
                    _adapter = adapter;
                    _output = output;
                    Open(output.Description.DesktopCoordinates);
                    _deviceName = source.DeviceName;
                    return;
                }
                output.Dispose();
            }
            adapter.Dispose();
        }
    }

    private void Open(Vortice.RawRect bounds)
    {
        D3D11.D3D11CreateDevice(_adapter, DriverType.Unknown, DeviceCreationFlags.BgraSupport, null, out _device, out _context).CheckError();
        _output1 = _output!.QueryInterface<IDXGIOutput1>();
        _duplication = _output1.DuplicateOutput(_device);
        int width = bounds.Right - bounds.Left, height = bounds.Bottom - bounds.Top;
        _staging = _device!.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1, Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0), Usage = ResourceUsage.Staging, CPUAccessFlags = CpuAccessFlags.Read
        });
        _bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
    }
}
