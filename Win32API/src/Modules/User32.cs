using System.Runtime.InteropServices;
using System.Text;
using Win32API.Headers;
using Win32API.Headers.WinUser.Structures;
using static Win32API.Headers.WinUser.Enumerations;

namespace Win32API.Modules
{
    /// <summary>
    /// user32.dll functions.
    /// </summary>
    public static partial class User32
    {
        private const string DLL = "user32.dll";

        /// <summary>
        /// Callback of EnumWindows and EnumThreadWindows; returning false stops the enumeration.
        /// </summary>
        public delegate bool EnumThreadWindowsCallback(IntPtr hWnd, IntPtr lParam);

        [DllImport(DLL, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint RegisterWindowMessage(string lpString);

        [DllImport(DLL, SetLastError = true)]
        public static extern bool RegisterShellHookWindow(IntPtr hWnd);

        /// <summary>
        /// Returns IntPtr.Zero on failure. The delegate must stay reachable until UnhookWinEvent,
        /// or the callback hits a collected delegate.
        /// </summary>
        [DllImport(DLL, SetLastError = true)]
        public static extern IntPtr SetWinEventHook(EVENT eventMin, EVENT eventMax, IntPtr hmodWinEventProc, WinEventProc lpfnWinEventProc,
            uint idProcess, uint idThread, WINEVENT dwFlags);

        [DllImport(DLL, SetLastError = true)]
        public static extern bool UnhookWinEvent(IntPtr hWinEventHook);

        /// <summary>
        /// Returns the class atom, or 0 on failure.
        /// </summary>
        [DllImport(DLL, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern ushort RegisterClassEx(WNDCLASSEX lpwcx);

        [DllImport(DLL, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool UnregisterClass(string lpClassName, IntPtr hInstance);

        [DllImport(DLL, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr CreateWindowEx(uint dwExStyle, string lpClassName, string lpWindowName, uint dwStyle,
            int x, int y, int nWidth, int nHeight, IntPtr hWndParent, IntPtr hMenu, IntPtr hInstance, IntPtr lpParam);

        [DllImport(DLL, SetLastError = true)]
        public static extern bool DestroyWindow(IntPtr hWnd);

        /// <summary>
        /// Every message a window procedure does not handle must be passed here.
        /// </summary>
        [DllImport(DLL, CharSet = CharSet.Unicode)]
        public static extern IntPtr DefWindowProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport(DLL, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetProp(IntPtr hWnd, string lpString, IntPtr hData);

        [DllImport(DLL, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport(DLL, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr FindWindowEx(IntPtr hWndParent, IntPtr hWndChildAfter, string lpszClass, string lpszWindow);

        [DllImport(DLL, SetLastError = true)]
        public static extern bool EnumWindows(EnumThreadWindowsCallback lpEnumFunc, IntPtr lParam);

        [DllImport(DLL, SetLastError = true)]
        public static extern bool EnumThreadWindows(int dwThreadId, EnumThreadWindowsCallback lpfn, IntPtr lParam);

        [DllImport(DLL, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport(DLL, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetWindowText(IntPtr hWnd, string lpString);

        [DllImport(DLL)]
        public static extern IntPtr GetAncestor(IntPtr hwnd, GA gaFlags);

        [DllImport(DLL)]
        public static extern IntPtr GetDesktopWindow();

        [DllImport(DLL)]
        public static extern IntPtr GetShellWindow();

        [DllImport(DLL)]
        public static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// This can fail under the foreground lock; AllowSetForegroundWindow, called by the current
        /// foreground process, lets another process take focus.
        /// </summary>
        [DllImport(DLL, SetLastError = true)]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport(DLL, SetLastError = true)]
        public static extern bool AllowSetForegroundWindow(int dwProcessId);

        [DllImport(DLL, SetLastError = true)]
        public static extern bool BringWindowToTop(IntPtr hWnd);

        [DllImport(DLL)]
        public static extern void SwitchToThisWindow(IntPtr hWnd, bool fAltTab);

        /// <summary>
        /// Returns the thread id; the process id comes out separately.
        /// </summary>
        [DllImport(DLL, SetLastError = true)]
        public static extern int GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);

        /// <summary>
        /// Each attach must be undone with fAttach false, or the two input queues stay joined.
        /// </summary>
        [DllImport(DLL, SetLastError = true)]
        public static extern bool AttachThreadInput(int idAttach, int idAttachTo, bool fAttach);

        [DllImport(DLL)]
        public static extern IntPtr GetKeyboardLayout(int idThread);

        [DllImport(DLL, SetLastError = true)]
        public static extern bool GetWindowInfo(IntPtr hwnd, ref WINDOWINFO pwi);

        [DllImport(DLL, SetLastError = true)]
        public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        /// <summary>
        /// Returns 32 bits even in 64-bit processes, which is enough for STYLE and EXSTYLE; cast to
        /// uint before comparing with WS.
        /// </summary>
        [DllImport(DLL, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int GetWindowLong(IntPtr hWnd, GWL nIndex);

        /// <summary>
        /// After a successful call the system owns the region, so the caller must not delete it.
        /// </summary>
        [DllImport(DLL)]
        public static extern int SetWindowRgn(IntPtr hWnd, IntPtr hRgn, bool bRedraw);

        [DllImport(DLL)]
        public static extern bool IsWindow(IntPtr hWnd);

        [DllImport(DLL)]
        public static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport(DLL)]
        public static extern bool IsWindowEnabled(IntPtr hWnd);

        [DllImport(DLL)]
        public static extern bool EnableWindow(IntPtr hWnd, bool bEnable);

        [DllImport(DLL)]
        public static extern bool IsIconic(IntPtr hWnd);

        [DllImport(DLL)]
        public static extern bool IsZoomed(IntPtr hWnd);

        [DllImport(DLL)]
        public static extern bool IsChild(IntPtr hWndParent, IntPtr hWnd);

        [DllImport(DLL)]
        public static extern bool IsHungAppWindow(IntPtr hwnd);

        [DllImport(DLL)]
        public static extern bool ShowWindow(IntPtr hWnd, SW nCmdShow);

        [DllImport(DLL)]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Posts the request and returns, so a hung target cannot block the caller.
        /// </summary>
        [DllImport(DLL)]
        public static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        [DllImport(DLL, SetLastError = true)]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, SWP uFlags);

        /// <summary>
        /// SetWindowPos with one of the special insert-after handles.
        /// </summary>
        public static bool SetWindowPos(IntPtr hWnd, HWND hWndInsertAfter, int x, int y, int cx, int cy, SWP uFlags)
            => SetWindowPos(hWnd, (IntPtr)(int)hWndInsertAfter, x, y, cx, cy, uFlags);

        [DllImport(DLL, SetLastError = true)]
        public static extern bool EndTask(IntPtr hWnd, bool fShutDown, bool fForce);

        /// <summary>
        /// Blocks until the target processes the message, indefinitely if it hangs;
        /// SendMessageTimeout with ABORTIFHUNG avoids this.
        /// </summary>
        [DllImport(DLL, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport(DLL, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport(DLL, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SendNotifyMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Returns zero on timeout or failure; the message result arrives in lpdwResult.
        /// </summary>
        [DllImport(DLL, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam, SMTO fuFlags, uint uTimeout, out IntPtr lpdwResult);

        /// <summary>
        /// For WM_GETTEXT, wParam must hold the StringBuilder capacity in characters, including the
        /// null.
        /// </summary>
        [DllImport(DLL, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, IntPtr wParam, StringBuilder lParam, SMTO fuFlags, uint uTimeout, out IntPtr lpdwResult);

        /// <summary>
        /// An fWinIni of 0 applies the change without saving it or broadcasting it.
        /// </summary>
        [DllImport(DLL, SetLastError = true)]
        public static extern unsafe bool SystemParametersInfo(SPI uiAction, uint uiParam, void* pvParam, uint fWinIni);

        [DllImport(DLL, SetLastError = true)]
        public static extern bool GetLastInputInfo(out LASTINPUTINFO plii);

        [DllImport(DLL, SetLastError = true)]
        public static extern bool GetCursorPos(out POINT lpPoint);

        [DllImport(DLL, SetLastError = true)]
        public static extern bool DestroyIcon(IntPtr hIcon);
    }
}
