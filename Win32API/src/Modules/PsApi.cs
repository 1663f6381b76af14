using System.Runtime.InteropServices;
using System.Text;

namespace Win32API.Modules
{
    /// <summary>
    /// psapi.dll functions.
    /// </summary>
    public static class PsApi
    {
        private const string DLL = "psapi.dll";

        /// <summary>
        /// nSize is the capacity in characters. The return is the length copied: 0 on failure, and
        /// names longer than nSize are truncated.
        /// </summary>
        [DllImport(DLL, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint GetModuleFileNameEx(IntPtr hProcess, IntPtr hModule, StringBuilder lpBaseName, uint nSize);
    }
}
