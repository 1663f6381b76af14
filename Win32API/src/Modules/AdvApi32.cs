using System.Runtime.InteropServices;
using Win32API.Headers.Winbase.Defenitions;

namespace Win32API.Modules
{
    /// <summary>
    /// advapi32.dll functions.
    /// </summary>
    public static class AdvApi32
    {
        private const string DLL = "advapi32.dll";

        /// <summary>
        /// Returns false on failure; read Marshal.GetLastWin32Error. A returned token must be
        /// closed with CloseHandle.
        /// </summary>
        [DllImport(DLL, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword,
            LOGON_TYPE dwLogonType, LOGON_PROVIDER dwLogonProvider, out IntPtr phToken);
    }
}
