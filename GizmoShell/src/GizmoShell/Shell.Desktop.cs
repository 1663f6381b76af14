using System.Threading;
using Win32API.Modules;

namespace GizmoShell
{
    public static partial class Shell
    {
        /// <summary>
        /// Finds the desktop icon view: under Progman, or under a WorkerW window when the desktop has
        /// moved it there.
        /// </summary>
        static bool TryFindDefViewHandle(out nint hDefView)
        {
            hDefView = nint.Zero;

            var progman = User32.FindWindow(PROGMAN_WINDOW_NAME, PROGMAN_WINDOW_TITLE);
            if (progman != nint.Zero)
                hDefView = User32.FindWindowEx(progman, nint.Zero, SHELLDLL_DefView_NAME, null);

            if (hDefView == nint.Zero)
            {
                nint found = nint.Zero;

                // The callback stops the enumeration once the view is found, so the result of
                // EnumWindows itself is not an error here.
                User32.EnumWindows((hwnd, param) =>
                {
                    if (GetWindowClass(hwnd) != WORKER_WINDOW_TITLE)
                        return true;

                    found = User32.FindWindowEx(hwnd, nint.Zero, SHELLDLL_DefView_NAME, null);
                    return found == nint.Zero;
                }, nint.Zero);

                hDefView = found;
            }

            return hDefView != nint.Zero;
        }

        /// <summary>
        /// Finds the list view that holds the desktop icons.
        /// </summary>
        static bool TryFindSysListHandle(out nint hSysListView)
        {
            hSysListView = nint.Zero;

            if (!TryFindDefViewHandle(out var hDefView))
                return false;

            hSysListView = User32.FindWindowEx(hDefView, nint.Zero, "SysListView32", "FolderView");
            return hSysListView != nint.Zero;
        }

        /// <summary>
        /// Finds the show desktop button at the end of the taskbar notification area.
        /// </summary>
        static bool TryFindShowDesktopButton(out nint hwnd)
        {
            hwnd = nint.Zero;

            var tray = User32.FindWindow("Shell_TrayWnd", null);
            if (tray == nint.Zero)
                return false;

            var notify = User32.FindWindowEx(tray, nint.Zero, "TrayNotifyWnd", null);
            if (notify == nint.Zero)
                return false;

            hwnd = User32.FindWindowEx(notify, nint.Zero, "TrayShowDesktopButtonWClass", null);
            return hwnd != nint.Zero;
        }

        /// <summary>
        /// Signals the events that the logon and the start-up programs wait on until a shell is up.
        /// Events that do not exist are skipped.
        /// </summary>
        static void ShellReadyBroadCast()
        {
            foreach (var eventName in new[] { "msgina: ShellReadyEvent", "ShellDesktopSwitchEvent" })
            {
                if (EventWaitHandle.TryOpenExisting(eventName, out var readyEvent))
                {
                    using (readyEvent)
                    {
                        readyEvent.Set();
                    }
                }
            }
        }
    }
}
