using System.Windows.Media;
using System.Windows.Media.Imaging;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace DalraTor;

internal sealed partial class DxgiBroadcastScreenCapture
{
    /// <summary>
    /// Finds the DXGI output whose device name matches the source, creates a device on its adapter,
    /// starts desktop duplication and a CPU-readable staging texture of the output's size. When the
    /// monitor is not found or duplication is refused, everything stays released and Capture
    /// returns null.
    /// </summary>
    private void Initialize(BroadcastScreenSource source)
    {
        DisposeResources();
        try
        {
            _factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            for (uint a = 0; _output is null && _factory.EnumAdapters(a, out var adapter).Success; a++)
            {
                for (uint o = 0; adapter.EnumOutputs(o, out var output).Success; o++)
                {
                    if (string.Equals(output.Description.DeviceName, source.DeviceName, StringComparison.OrdinalIgnoreCase))
                    {
                        _adapter = adapter;
                        _output = output;
                        break;
                    }
                    output.Dispose();
                }
                if (_output is null) adapter.Dispose();
            }
            if (_adapter is null || _output is null) { DisposeResources(); return; }
            D3D11.D3D11CreateDevice(_adapter, DriverType.Unknown, DeviceCreationFlags.BgraSupport,
                [FeatureLevel.Level_11_0, FeatureLevel.Level_10_1, FeatureLevel.Level_10_0], out _device, out _context).CheckError();
            _output1 = _output.QueryInterface<IDXGIOutput1>();
            _duplication = _output1.DuplicateOutput(_device);
            var bounds = _output.Description.DesktopCoordinates;
            int width = bounds.Right - bounds.Left, height = bounds.Bottom - bounds.Top;
            _staging = _device!.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1, Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0), Usage = ResourceUsage.Staging, CPUAccessFlags = CpuAccessFlags.Read
            });
            _bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
            _deviceName = source.DeviceName;
        }
        catch (SharpGen.Runtime.SharpGenException)
        {
            DisposeResources();
        }
    }
}
