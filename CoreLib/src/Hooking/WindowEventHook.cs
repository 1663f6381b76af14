/*
 * Wraps a native WinEvent hook in a hidden NativeWindow that owns the callback delegate. The
 * constructor pins the delegate with a GCHandle. Hook and UnHook install and remove the hook and
 * track its state through HookHandle and IsHooked. Dispose and the finalizer both route through
 * OnDisposing.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Win32API.Headers;
using Win32API.Modules;
using static Win32API.Headers.WinUser.Enumerations;

namespace CoreLib.Hooking
{
    public partial class WindowEventHook : NativeWindow, IDisposable
    {
        public WindowEventHook(WinEventProc proc)
        {
            CreateHandle(new CreateParams());
            Proc = proc ?? throw new ArgumentNullException("proc");
            // The GC handle keeps the delegate reachable, so the collector cannot reclaim it while
            // native code may still call it.
            GCHandle = GCHandle.Alloc(proc);
        }

        ~WindowEventHook()
        {
            OnDisposing(false);
        }

        private WinEventProc Proc { get; set; }

        private GCHandle GCHandle { get; }

        private bool IsDisposed { get; set; }

        public nint HookHandle { get; protected set; }

        public bool IsHooked { get; protected set; }

        public void Hook()
        {
            // Passes the whole range, EVENT_MIN to EVENT_MAX, to the range overload.
            Hook(EVENT.EVENT_MIN, EVENT.EVENT_MAX);
        }

        public void UnHook()
        {
            if (HookHandle == IntPtr.Zero)
                throw new ArgumentException("Window event hook is not installed.");

            // The finally block clears HookHandle and IsHooked even when UnhookWinEvent fails, so
            // a second UnHook throws ArgumentException rather than retrying the handle.
            try
            {
                if (!User32.UnhookWinEvent(HookHandle))
                    throw new Win32Exception();
            }
            catch { throw; }
            finally
            {
                //Regardless of exceptions, we can carry on as there are no further handlers to invoke.
                HookHandle = IntPtr.Zero;
                IsHooked = false;
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            OnDisposing(true);
            // Suppressing finalization stops the finalizer from calling OnDisposing(false) after
            // an explicit dispose.
            GC.SuppressFinalize(this);
        }

        #endregion IDisposable Members
    }
}
