using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace StockTracker;

/// <summary>
/// Gives a window the dark title bar of Windows 10 (version 2004 and later) and Windows 11 through DWM.
/// </summary>
internal static class NativeWindowTheme
{
    private const int DwmwaUseImmersiveDarkMode = 20;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// Creates the window handle if needed. On Windows versions without the attribute the call
    /// fails and the default title bar stays.
    /// </summary>
    public static void UseDarkTitleBar(Window window)
    {
        nint hwnd = new WindowInteropHelper(window).EnsureHandle();
        int enabled = 1;
        DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkMode, ref enabled, sizeof(int));
    }
}
