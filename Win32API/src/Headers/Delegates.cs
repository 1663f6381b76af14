using static Win32API.Headers.WinUser.Enumerations;

namespace Win32API.Headers
{
    /// <summary>
    /// Callback of SetWinEventHook.
    /// </summary>
    public delegate void WinEventProc(IntPtr hWinEventHook, EVENT eventType, IntPtr hwnd, int idObject, int idChild, uint dwEventThread, uint dwmsEventTime);

    /// <summary>
    /// Window procedure of a registered window class.
    /// </summary>
    public delegate nint WndProc(nint hWnd, uint msg, nint wParam, nint lParam);
}
