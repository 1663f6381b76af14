using System.Runtime.InteropServices;

namespace Win32API.Headers.Winbase.Structures
{
    /// <summary>
    /// FILETIME: 100 ns intervals since 1601-01-01 UTC, split in two words.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct FILE_TIME
    {
        public FILE_TIME(long fileTime)
        {
            // Example: 0x0000000100000002 gives low 2 and high 1. The right shift is arithmetic,
            // so a negative value fills the high word with sign bits.
            ftTimeLow = (uint)(fileTime & 0xFFFFFFFF);
            ftTimeHigh = (uint)(fileTime >> 32);
        }

        public uint ftTimeLow;
        public uint ftTimeHigh;
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct WIN32_FILE_ATTRIBUTE_DATA
    {
        public uint fileAttributes;
        /// <summary>
        /// Each time is stored as two separate words, low then high, which keeps the same layout as
        /// FILETIME.
        /// </summary>
        public uint ftCreationTimeLow;
        public uint ftCreationTimeHigh;
        public uint ftLastAccessTimeLow;
        public uint ftLastAccessTimeHigh;
        public uint ftLastWriteTimeLow;
        public uint ftLastWriteTimeHigh;
        /// <summary>
        /// Unlike the times, the size's high word comes first: size = (high &lt;&lt; 32) | low.
        /// </summary>
        public uint fileSizeHigh;
        public uint fileSizeLow;
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WIN32_FIND_DATA
    {
        public uint dwFileAttributes;
        public uint ftCreationTime_dwLowDateTime;
        public uint ftCreationTime_dwHighDateTime;
        public uint ftLastAccessTime_dwLowDateTime;
        public uint ftLastAccessTime_dwHighDateTime;
        public uint ftLastWriteTime_dwLowDateTime;
        public uint ftLastWriteTime_dwHighDateTime;
        public uint nFileSizeHigh;
        public uint nFileSizeLow;
        /// <summary>
        /// When the reparse-point attribute is set, this holds the reparse tag.
        /// </summary>
        public uint dwReserved0;
        public uint dwReserved1;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string cFileName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
        public string cAlternateFileName;

        /// <summary>
        /// The attribute, time and size part of the find data, as GetFileAttributesEx returns it.
        /// </summary>
        public WIN32_FILE_ATTRIBUTE_DATA ToAttributeData()
        {
            return new WIN32_FILE_ATTRIBUTE_DATA
            {
                fileAttributes = dwFileAttributes,
                ftCreationTimeLow = ftCreationTime_dwLowDateTime,
                ftCreationTimeHigh = ftCreationTime_dwHighDateTime,
                ftLastAccessTimeLow = ftLastAccessTime_dwLowDateTime,
                ftLastAccessTimeHigh = ftLastAccessTime_dwHighDateTime,
                ftLastWriteTimeLow = ftLastWriteTime_dwLowDateTime,
                ftLastWriteTimeHigh = ftLastWriteTime_dwHighDateTime,
                fileSizeHigh = nFileSizeHigh,
                fileSizeLow = nFileSizeLow,
            };
        }
    }

    /// <summary>
    /// A class, so a null reference passes a null pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class SECURITY_ATTRIBUTES
    {
        /// <summary>
        /// The size is taken from the marshaled layout. bool marshals as a 4-byte BOOL, so the
        /// managed size is not used here.
        /// </summary>
        public int nLength = Marshal.SizeOf<SECURITY_ATTRIBUTES>();
        public IntPtr lpSecurityDescriptor;
        public bool bInheritHandle;
    }
}
