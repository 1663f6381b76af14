using System.ComponentModel;
using Win32API.Modules;
using static Win32API.Headers.WinUser.Enumerations;

namespace CoreLib.Hooking
{
    public partial class WindowEventHook
    {
        /// <summary>
        /// Installs an out-of-context hook for the event range.
        /// </summary>
        public void Hook(EVENT eventMin, EVENT eventMax)
        {
            if (IsHooked)
                throw new ArgumentException("Window event hook is already installed.");

            var handle = User32.SetWinEventHook(eventMin, eventMax, IntPtr.Zero, Proc, 0, 0, WINEVENT.WINEVENT_OUTOFCONTEXT);
            if (handle == IntPtr.Zero)
                throw new Win32Exception();

            HookHandle = handle;
            IsHooked = true;
        }

        /// <summary>
        /// Removes the hook, releases the pinned delegate and destroys the window.
        /// </summary>
        protected virtual void OnDisposing(bool disposing)
        {
            if (IsDisposed)
                return;

            IsDisposed = true;

            if (IsHooked)
            {
                try { UnHook(); } catch { }
            }

            if (GCHandle.IsAllocated)
                GCHandle.Free();

            if (disposing)
                DestroyHandle();
        }
    }
}
