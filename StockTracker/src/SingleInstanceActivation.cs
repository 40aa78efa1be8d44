using System.Runtime.InteropServices;

namespace StockTracker;

/// <summary>
/// Lets a second instance ask the running one to come to the front: the second broadcasts a
/// registered window message, and the first one's main window answers it.
/// </summary>
internal static class SingleInstanceActivation
{
    private const int HwndBroadcast = 0xffff;
    private const int AsfwAny = -1;
    private const int SwRestore = 9;
    private static readonly int ActivationMessage = (int)RegisterWindowMessage("StockTracker.SingleInstanceActivation.D199414D-8B4C-41D2-8353-28B6BF2894F4");

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string message);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint hwnd, int msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hwnd, int command);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);

    /// <summary>
    /// Called by the second instance, which holds the foreground and so may hand it on.
    /// </summary>
    public static void RequestExistingInstanceActivation()
    {
        AllowSetForegroundWindow(AsfwAny);
        PostMessage(HwndBroadcast, ActivationMessage, 0, 0);
    }

    public static bool IsActivationMessage(int msg) => ActivationMessage != 0 && msg == ActivationMessage;

    public static void BringWindowToForeground(nint hwnd)
    {
        if (IsIconic(hwnd))
        {
            ShowWindow(hwnd, SwRestore);
        }

        SetForegroundWindow(hwnd);
    }
}
