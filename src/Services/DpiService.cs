using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace ScreenShotPro.Services;

/// <summary>Coloca una ventana de superposición sobre todo el escritorio virtual en píxeles físicos, sea cual sea el DPI de cada monitor.</summary>
public static class DpiService
{
    private const uint SwpNoZOrder = 0x0004, SwpNoActivate = 0x0010;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

    public static void PlaceOnVirtualScreen(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero) return;
        var bounds = System.Windows.Forms.SystemInformation.VirtualScreen;
        SetWindowPos(handle, IntPtr.Zero, bounds.Left, bounds.Top, bounds.Width, bounds.Height, SwpNoZOrder | SwpNoActivate);
    }
}
