using System.Runtime.InteropServices;
using Win32API.Headers.Shell32.Enumerations;
using Win32API.Headers.ShellApi.Structures;
using Win32API.Headers.WinUser.Structures;

namespace GizmoShell
{
    public partial class ShellTray
    {
        /// <summary>
        /// App bar requests (SHAppBarMessage): the app bar data followed by the message code.
        /// Registrations are kept in AppBars. Position requests are accepted as proposed, and no
        /// auto-hide bar or tray state is reported.
        /// </summary>
        private nint HandleAppBarrMessage(COPYDATASTRUCT data)
        {
            int size = Marshal.SizeOf(typeof(_APPBARDATAV2));
            if (!HasPayload(data, 0, size + 4))
            {
                return IntPtr.Zero;
            }

            _APPBARDATAV2 appBarData = (_APPBARDATAV2)Marshal.PtrToStructure(data.lpData, typeof(_APPBARDATAV2));
            ABM message = (ABM)Marshal.ReadInt32(data.lpData, size);

            lock (opLock)
            {
                ShellAppBar appBar = AppBars.Find(x => x.Hwnd == appBarData.hWnd);
                switch (message)
                {
                    case ABM.New:
                        {
                            // A window registers once; a second registration fails.
                            if (appBar != null)
                                return IntPtr.Zero;

                            AppBars.Add(new ShellAppBar(appBarData));
                            return (IntPtr)1;
                        }
                    case ABM.Remove:
                        {
                            if (appBar != null)
                                AppBars.Remove(appBar);
                            return (IntPtr)1;
                        }
                    case ABM.GetState:
                    case ABM.GetAutoHideBar:
                    case ABM.SetAutoHideBar:
                    case ABM.GetAutoHideBarEx:
                    case ABM.SetAutoHideBarEx:
                        {
                            return IntPtr.Zero;
                        }
                }
            }

            return (IntPtr)1;
        }
    }
}
