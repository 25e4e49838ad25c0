/*
 * Mirrors one display into a reused WPF WriteableBitmap through DXGI desktop duplication. Capture
 * reinitializes when no duplication exists or the device name changes. It takes a frame without
 * waiting, copies it through the staging texture into the bitmap, and releases the frame on every
 * path. With no new image, or on an error, it returns the last filled bitmap or null. On lost
 * access it disposes everything, so the next call reinitializes.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using Vortice.DXGI;
using Vortice.Direct3D11;
namespace DalraTor {
  internal sealed partial class DxgiBroadcastScreenCapture:IDisposable {
    private IDXGIFactory1? _factory;private IDXGIAdapter? _adapter;private IDXGIOutput? _output;private IDXGIOutput1? _output1;
    private IDXGIOutputDuplication? _duplication;private ID3D11Device? _device;private ID3D11DeviceContext? _context;private ID3D11Texture2D? _staging;
    private WriteableBitmap? _bitmap;private string _deviceName="";private bool _hasFrame;
    public unsafe BitmapSource? Capture(BroadcastScreenSource source) {
      if(_duplication is null||!string.Equals(_deviceName,source.DeviceName,StringComparison.OrdinalIgnoreCase))Initialize(source);
      if(_duplication is null||_context is null||_staging is null||_bitmap is null)return null;IDXGIResource? resource=null;bool acquired=false;
      try {
        // The timeout is zero, so if no frame is ready, CheckError throws and the catch returns
        // the previous image.
        OutduplFrameInfo info;_duplication.AcquireNextFrame(0,out info,out resource).CheckError();acquired=true;
        if(info.LastPresentTime==0||resource is null)return _hasFrame?_bitmap:null;
        using(ID3D11Texture2D frame=resource.QueryInterface<ID3D11Texture2D>()){
          _context.CopyResource(_staging,frame);MappedSubresource map=_context.Map(_staging,0,MapMode.Read,Vortice.Direct3D11.MapFlags.None);
          try {
            _bitmap.Lock();
            byte* sourcePixels=(byte*)map.DataPointer;byte* target=(byte*)_bitmap.BackBuffer;int lineBytes=_bitmap.PixelWidth*4;
            // Rows are copied one at a time because the mapped row pitch may exceed the bitmap
            // stride; a 1920-pixel row copies 7680 bytes.
            for(int y=0;y<_bitmap.PixelHeight;y++)Buffer.MemoryCopy(sourcePixels+y*(long)map.RowPitch,target+y*(long)_bitmap.BackBufferStride,lineBytes,lineBytes);
            _bitmap.AddDirtyRect(new Int32Rect(0,0,_bitmap.PixelWidth,_bitmap.PixelHeight));_bitmap.Unlock();_hasFrame=true;
          }finally{_context.Unmap(_staging,0);}
        }
      }catch(SharpGen.Runtime.SharpGenException ex) {
        // last is read before DisposeResources nulls _bitmap, and clearing acquired stops the
        // finally block from releasing the frame twice.
        if(ex.ResultCode==Vortice.DXGI.ResultCode.AccessLost){if(acquired)try{_duplication.ReleaseFrame();}catch{}acquired=false;BitmapSource? last=_hasFrame?_bitmap:null;DisposeResources();return last;}
        return _hasFrame?_bitmap:null;
      }finally {resource?.Dispose();if(acquired)try{_duplication.ReleaseFrame();}catch{}}
      return _bitmap;
    }
    private void DisposeResources() {
      try{_duplication?.Dispose();}catch{}_staging?.Dispose();_context?.Dispose();_device?.Dispose();_output1?.Dispose();_output?.Dispose();_adapter?.Dispose();_factory?.Dispose();
      _duplication=null;_staging=null;_context=null;_device=null;_output1=null;_output=null;_adapter=null;_factory=null;_bitmap=null;_deviceName="";_hasFrame=false;
    }
    public void Dispose()=>DisposeResources();
  }
}
