/*
 * Hosts one driver widget in a borderless, transparent, topmost window that never takes focus on
 * show. DriverWidgetSurface draws inside a bordered card, and VisionWindowShapeEditor handles
 * resizing and shape edits on that card. Moves, resizes and editor events raise BoundsChanged, but
 * only in edit mode and not while ApplySettings runs. Update passes each telemetry snapshot to the
 * surface and can hide the card by setting its opacity to zero.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using BridaLor.Vision.Driver;

namespace BridaLor.Vision.Overlay;
public sealed class DriverOverlayWindow:Window
{
 /// <summary>
 /// _applying suppresses bound reports while settings are being pushed; _edit gates both reporting
 /// and the window style.
 /// </summary>
 readonly Border _card;readonly DriverWidgetSurface _surface;readonly VisionWindowShapeEditor _editor;bool _edit,_applying;
 public VisionWidgetKind Kind{get;}public event Action<VisionWidgetKind>? BoundsChanged;
 /// <summary>
 /// Spotter and traffic widgets allow a minimum height of 95, the others 190. The style is applied
 /// on SourceInitialized because the window handle exists only from then on.
 /// </summary>
 public DriverOverlayWindow(VisionWidgetKind kind){Kind=kind;WindowStyle=WindowStyle.None;ResizeMode=ResizeMode.NoResize;AllowsTransparency=true;Background=Brushes.Transparent;ShowInTaskbar=false;ShowActivated=false;Topmost=true;MinWidth=260;MinHeight=kind is VisionWidgetKind.VisualSpotter or VisionWidgetKind.TrafficAlert?95:190;_surface=new(){Kind=kind};var content=new Grid();content.Children.Add(_surface);_card=new(){Child=content,ClipToBounds=true};Content=_card;_editor=new(this,_card,content,kind);_editor.ResizeCompleted+=Changed;_editor.ShapeChanged+=Changed;LocationChanged+=(_,_)=>Changed();SizeChanged+=(_,_)=>{_surface.InvalidateVisual();Changed();};SourceInitialized+=(_,_)=>ApplyWindowStyle();Closed+=(_,_)=>_editor.Dispose();}
 void Changed(){if(_edit&&!_applying)BoundsChanged?.Invoke(Kind);}
 /// <summary>
 /// Opacity scales the theme's own alpha; for example, alpha 255 with opacity 0.5 gives 127.5,
 /// which the byte cast truncates to 127.
 /// </summary>
 public void ApplySettings(VisionSettings settings){_applying=true;try{var metric=settings.GetWidget(Kind);var theme=settings.GetThemeForWidget(Kind);_surface.Options=metric;_surface.Theme=theme;var color=(Color)ColorConverter.ConvertFromString(theme.BackgroundColor);color.A=(byte)Math.Clamp(color.A*theme.Opacity,0,255);_card.Background=new SolidColorBrush(color);_card.BorderBrush=new SolidColorBrush((Color)ColorConverter.ConvertFromString(theme.MutedTextColor));_card.BorderThickness=new(metric.ShowBorder?theme.BorderThickness:0);_card.CornerRadius=new(theme.CornerRadius);_editor.Apply(metric,_card.BorderBrush,metric.ShowBorder?theme.BorderThickness:0,new SolidColorBrush((Color)ColorConverter.ConvertFromString(theme.AccentColor)));_surface.InvalidateVisual();}finally{_applying=false;}}
 public void SetEditMode(bool enabled){_edit=enabled;_editor.SetEditMode(enabled);ApplyWindowStyle();}
 /// <summary>
 /// The overlay stops being topmost while the host application is active.
 /// </summary>
 public void SetHostApplicationActive(bool active){Topmost=!active;}
 /// <summary>
 /// Hiding happens only outside edit mode with auto-hide on: the spotter hides when left and right
 /// are both 0, the pit helper when the player is off pit road, and traffic when there are no
 /// entries. Other kinds never hide, and a hidden card skips its redraw.
 /// </summary>
 public void Update(BridaLor.Vision.Driver.DriverWidgetSnapshot snapshot){_surface.Snapshot=snapshot;var hidden=!_edit&&_surface.Options.DriverAutoHide&&(Kind==VisionWidgetKind.VisualSpotter?BridaLor.Vision.Driver.DriverTelemetryModel.Spotter(snapshot).Left==0&&BridaLor.Vision.Driver.DriverTelemetryModel.Spotter(snapshot).Right==0:Kind==VisionWidgetKind.PitHelper?!snapshot.Frame.PlayerOnPitRoad:Kind==VisionWidgetKind.TrafficAlert&&BridaLor.Vision.Driver.DriverTelemetryModel.Traffic(snapshot,_surface.Options.TrafficWarningSeconds,_surface.Options.TrafficFasterClassesOnly).Length==0);_card.Opacity=hidden?0:1;if(!hidden)_surface.InvalidateVisual();}    [DllImport("user32.dll",EntryPoint="GetWindowLongPtrW")]static extern nint GetWindowLongPtr(nint hwnd,int index);[DllImport("user32.dll",EntryPoint="SetWindowLongPtrW")]static extern nint SetWindowLongPtr(nint hwnd,int index,nint value);
 /// <summary>
 /// Reads and rewrites the window's value at index -20, always adding 0x80. Edit mode clears 0x20
 /// and 0x08000000, and normal mode sets them. Without a handle yet, the call does nothing.
 /// </summary>
 void ApplyWindowStyle(){var handle=new WindowInteropHelper(this).Handle;if(handle==IntPtr.Zero)return;var ex=GetWindowLongPtr(handle,-20).ToInt64()|0x80;ex=_edit?ex&~(0x20|0x08000000):ex|0x20|0x08000000;SetWindowLongPtr(handle,-20,new(ex));}
}
