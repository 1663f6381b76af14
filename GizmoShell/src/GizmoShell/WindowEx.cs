/*
 * Attaches to an existing window by handle and reports its owning process, looked up again on
 * every read.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace GizmoShell
{
    public class WindowEx : NativeWindow
    {
        public WindowEx(IntPtr hwnd)
        {
            // A zero handle is rejected before AssignHandle is reached.
            if (hwnd == IntPtr.Zero)
            {
                throw new ArgumentException("Invalid window handle.", "hwnd");
            }

            AssignHandle(hwnd);
        }

        public int ProcessId
        {
            get { return Shell.GetWindowProcessId(Handle); }
        }

        public Process Process
        {
            get { return Shell.GetWindowProcess(Handle); }
        }
    }
}
