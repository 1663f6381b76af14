using System.ComponentModel;
using System.Runtime.InteropServices;
using Win32API.Headers;
using Win32API.Modules;

namespace CoreLib.Tools
{
    public static class MouseUtilities
    {
        /// <summary>
        /// The cursor position in screen coordinates.
        /// </summary>
        public static POINT GetMousePosition()
        {
            // The last Win32 error is read straight after the failed GetCursorPos, before another
            // native call can replace it.
            if (!User32.GetCursorPos(out POINT point))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            return point;
        }
    }
}
