using System.Runtime.InteropServices;
using Win32API.Headers;

namespace Win32API.Modules
{
    /// <summary>
    /// dwmapi.dll functions; both return an HRESULT.
    /// </summary>
    public static class DwmApi
    {
        private const string DLL = "dwmapi.dll";

        [DllImport(DLL)]
        public static extern int DwmIsCompositionEnabled(out bool pfEnabled);

        /// <summary>
        /// out bool marshals as a 4-byte BOOL, so cbAttribute must be 4, which fits only
        /// BOOL-valued attributes.
        /// </summary>
        [DllImport(DLL)]
        public static extern int DwmGetWindowAttribute(IntPtr hwnd, DWMWINDOWATTRIBUTE dwAttribute, out bool pvAttribute, int cbAttribute);
    }
}
