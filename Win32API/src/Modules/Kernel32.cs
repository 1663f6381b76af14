using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Win32API.Headers.Winbase.Defenitions;
using Win32API.Headers.Winbase.Structures;

namespace Win32API.Modules
{
    /// <summary>
    /// kernel32.dll functions.
    /// </summary>
    public static partial class Kernel32
    {
        private const string DLL = "kernel32.dll";

        /// <summary>
        /// Failure returns a SafeFileHandle whose IsInvalid is true, not null.
        /// </summary>
        [DllImport(DLL, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, FileShare dwShareMode,
            SECURITY_ATTRIBUTES lpSecurityAttributes, FileMode dwCreationDisposition, int dwFlagsAndAttributes, IntPtr hTemplateFile);

        /// <summary>
        /// A null pointer leaves that time unchanged.
        /// </summary>
        [DllImport(DLL, SetLastError = true)]
        public static extern unsafe bool SetFileTime(SafeFileHandle hFile, FILE_TIME* lpCreationTime, FILE_TIME* lpLastAccessTime, FILE_TIME* lpLastWriteTime);

        [DllImport(DLL, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetFileAttributes(string lpFileName, int dwFileAttributes);

        [DllImport(DLL, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool GetFileAttributesEx(string lpFileName, GET_FILEEX_INFO_LEVELS fInfoLevelId, out WIN32_FILE_ATTRIBUTE_DATA lpFileInformation);

        [DllImport(DLL, SetLastError = true)]
        public static extern bool DeviceIoControl(IntPtr hDevice, uint dwIoControlCode, IntPtr lpInBuffer, int nInBufferSize,
            IntPtr lpOutBuffer, int nOutBufferSize, out int lpBytesReturned, ref NativeOverlapped lpOverlapped);

        [DllImport(DLL, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, MOVE_FILE_FLAGS dwFlags);

        [DllImport(DLL, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool DeleteFile(string lpFileName);

        /// <summary>
        /// Failure returns INVALID_HANDLE_VALUE (-1), not IntPtr.Zero.
        /// </summary>
        [DllImport(DLL, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr FindFirstFile(string lpFileName, out WIN32_FIND_DATA lpFindFileData);

        /// <summary>
        /// Returns false with ERROR_NO_MORE_FILES at the end of the listing.
        /// </summary>
        [DllImport(DLL, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool FindNextFile(IntPtr hFindFile, out WIN32_FIND_DATA lpFindFileData);

        /// <summary>
        /// Find handles must be closed here, not with CloseHandle.
        /// </summary>
        [DllImport(DLL, SetLastError = true)]
        public static extern bool FindClose(IntPtr hFindFile);

        [DllImport(DLL, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool GetDiskFreeSpaceEx(string lpDirectoryName, out ulong lpFreeBytesAvailable, out ulong lpTotalNumberOfBytes,
            out ulong lpTotalNumberOfFreeBytes);

        /// <summary>
        /// This is an id, not a handle, and it fits EnumThreadWindows and AttachThreadInput.
        /// </summary>
        [DllImport(DLL)]
        public static extern int GetCurrentThreadId();

        [DllImport(DLL, SetLastError = true)]
        public static extern SafeProcessHandle OpenProcess(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId);

        /// <summary>
        /// On input, lpdwSize is the StringBuilder capacity in characters. On output, it is the
        /// number of characters written, excluding the null.
        /// </summary>
        [DllImport(DLL, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool QueryFullProcessImageName(SafeProcessHandle hProcess, uint dwFlags, StringBuilder lpExeName, ref int lpdwSize);

        [DllImport(DLL, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr GetModuleHandle(string lpModuleName);

        /// <summary>
        /// All values are 32-bit; multiply as 64-bit to avoid overflow: clusters * sectors * bytes
        /// per sector.
        /// </summary>
        [DllImport(DLL, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool GetDiskFreeSpace(string lpRootPathName, out uint lpSectorsPerCluster, out uint lpBytesPerSector,
            out uint lpNumberOfFreeClusters, out uint lpTotalNumberOfClusters);
    }
}
