/*
 * Collects top-level windows through User32.EnumWindows, either as raw handles or wrapped in
 * WindowInfo. Depending on the method, it keeps only windows owned by one process id, only visible
 * ones, or both. Each method runs the enumeration synchronously, with a callback that appends to a
 * local list and returns true to keep going, then returns that filled list. A failed enumeration
 * throws a Win32Exception built from the last Win32 error.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Win32API.Modules;

namespace GizmoShell
{
    public static class WindowEnumerator
    {
        /// <summary>
        /// Visibility is checked before the owner lookup, so hidden windows need no process id
        /// query. A process with no visible windows yields an empty list, not an exception.
        /// </summary>
        public static IEnumerable<WindowInfo> ListVisibleWindows(int processId)
        {
            var windowList = new List<WindowInfo>();

            // The delegate is held in a local, so it stays reachable for the whole synchronous
            // EnumWindows call that invokes it.
            User32.EnumThreadWindowsCallback callBackPtr = (hWnd, param) =>
            {
                if (User32.IsWindowVisible(hWnd))
                {
                    int windowProcessId;
                    User32.GetWindowThreadProcessId(hWnd, out windowProcessId);

                    if (windowProcessId == processId)
                    {
                        var window = new WindowInfo(hWnd);
                        windowList.Add(window);
                    }
                }
                // Returning true for every window means the enumeration is never cut short by the
                // filter.
                return true;
            };

            if (!User32.EnumWindows(callBackPtr, IntPtr.Zero))
            {
                // When this throws, the windows collected so far are discarded along with the
                // list.
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            return windowList;
        }

        /// <summary>
        /// Same as ListVisibleWindows, but hidden windows owned by the process are kept too.
        /// </summary>
        public static IEnumerable<WindowInfo> ListWindows(int processId)
        {
            var windowList = new List<WindowInfo>();

            User32.EnumThreadWindowsCallback callBackPtr = (hWnd, param) =>
            {
                int windowProcessId;
                User32.GetWindowThreadProcessId(hWnd, out windowProcessId);

                if (windowProcessId == processId)
                {
                    var window = new WindowInfo(hWnd);
                    windowList.Add(window);
                }

                return true;
            };

            if (!User32.EnumWindows(callBackPtr, IntPtr.Zero))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            return windowList;
        }

        /// <summary>
        /// The handle-only variants skip building a WindowInfo for each match; this one ignores
        /// visibility.
        /// </summary>
        public static IEnumerable<IntPtr> ListHandles(int processId)
        {
            var windowList = new List<IntPtr>();

            User32.EnumThreadWindowsCallback callBackPtr = (hWnd, param) =>
            {
                int windowProcessId;
                User32.GetWindowThreadProcessId(hWnd, out windowProcessId);

                if (windowProcessId == processId)
                {
                    windowList.Add(hWnd);
                }

                return true;
            };

            if (!User32.EnumWindows(callBackPtr, IntPtr.Zero))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            return windowList;
        }

        /// <summary>
        /// Filters by visibility first and then by owner, like ListVisibleWindows, but returns bare
        /// handles.
        /// </summary>
        public static IEnumerable<IntPtr> ListVisibleHandles(int processId)
        {
            var windowList = new List<IntPtr>();

            User32.EnumThreadWindowsCallback callBackPtr = (hWnd, param) =>
            {
                if (User32.IsWindowVisible(hWnd))
                {
                    int windowProcessId;
                    User32.GetWindowThreadProcessId(hWnd, out windowProcessId);

                    if (windowProcessId == processId)
                    {
                        windowList.Add(hWnd);
                    }
                }
                return true;
            };

            if (!User32.EnumWindows(callBackPtr, IntPtr.Zero))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            return windowList;
        }

        /// <summary>
        /// No process filter: returns every visible top-level window.
        /// </summary>
        public static IEnumerable<IntPtr> ListVisibleHandles()
        {
            var handleList = new List<IntPtr>();

            User32.EnumThreadWindowsCallback callBackPtr = (hwnd, param) =>
            {
                if (User32.IsWindowVisible(hwnd))
                {
                    handleList.Add(hwnd);
                }
                return true;
            };

            if (!User32.EnumWindows(callBackPtr, IntPtr.Zero))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            return handleList;
        }

        /// <summary>
        /// No filter of any kind: every top-level window, visible or not.
        /// </summary>
        public static IEnumerable<IntPtr> ListHandles()
        {
            var handleList = new List<IntPtr>();

            User32.EnumThreadWindowsCallback callBackPtr = (hwnd, param) =>
            {
                handleList.Add(hwnd);
                return true;
            };

            if (!User32.EnumWindows(callBackPtr, IntPtr.Zero))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            return handleList;
        }
    }
}
