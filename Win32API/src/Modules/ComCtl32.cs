using System.Runtime.InteropServices;

namespace Win32API.Modules
{
    /// <summary>
    /// comctl32.dll functions.
    /// </summary>
    public static class ComCtl32
    {
        private const string DLL = "comctl32.dll";

        /// <summary>
        /// Returns a new icon handle that the caller destroys with DestroyIcon.
        /// </summary>
        [DllImport(DLL, SetLastError = true)]
        public static extern IntPtr ImageList_GetIcon(IntPtr himl, int i, uint flags);
    }
}
