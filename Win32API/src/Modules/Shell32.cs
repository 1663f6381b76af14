using System.Runtime.InteropServices;
using Win32API.Headers;
using Win32API.Headers.Shell32.Enumerations;
using Win32API.Headers.ShellApi.Structures;

namespace Win32API.Modules
{
    /// <summary>
    /// shell32.dll functions.
    /// </summary>
    public static partial class Shell32
    {
        private const string DLL = "shell32.dll";

        /// <summary>
        /// Exported by ordinal only.
        /// </summary>
        [DllImport(DLL, EntryPoint = "#181", SetLastError = true)]
        public static extern int RegisterShellHook(IntPtr hwnd, RSH dwType);

        /// <summary>
        /// Starts (true) or ends (false) the shell's DDE handling; exported by ordinal only.
        /// </summary>
        [DllImport(DLL, EntryPoint = "#188")]
        public static extern bool ShellDDEInit(bool bInit);

        [DllImport(DLL, CharSet = CharSet.Unicode)]
        public static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

        [DllImport(DLL, CharSet = CharSet.Unicode)]
        public static extern int SHParseDisplayName(string pszName, IntPtr pbc, out IntPtr ppidl, uint sfgaoIn, out uint psfgaoOut);

        /// <summary>
        /// With SHGFI.PIDL the path is an item id list; with SHGFI.SYSICONINDEX the result is the
        /// system image list handle.
        /// </summary>
        [DllImport(DLL, CharSet = CharSet.Unicode)]
        public static extern IntPtr SHGetFileInfo(IntPtr pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, SHGFI uFlags);

        [DllImport(DLL, EntryPoint = "#727")]
        public static extern int SHGetImageList(SHIL iImageList, ref Guid riid, out IntPtr ppvObj);
    }
}
