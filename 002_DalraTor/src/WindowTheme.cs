/*
 * Sets a window attribute through the desktop window manager once the window's native handle
 * exists.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace DalraTor;

internal static class WindowTheme
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    public static void UseDarkTitleBar(Window window)
    {
        window.SourceInitialized += (_, _) =>
        {
            var handle = new WindowInteropHelper(window).Handle;
            var enabled = 1;
            // Attribute 20 is tried first. If that call returns nonzero, attribute 19 is tried
            // with the same value, and a second failure is ignored.
            if (DwmSetWindowAttribute(handle, 20, ref enabled, sizeof(int)) != 0)
            {
                DwmSetWindowAttribute(handle, 19, ref enabled, sizeof(int));
            }
        };
    }
}
