using System.Runtime.InteropServices;
using Win32API.Headers.Shell32.Enumerations;
using Win32API.Headers.WinUser.Structures;

namespace Win32API.Headers.ShellApi.Structures
{
    /// <summary>
    /// Tray icon data in one shape, whatever NOTIFYICONDATA version the application sent. Handles
    /// are the 32-bit values the taskbar receives.
    /// </summary>
    public class ICONDATA
    {
        public uint cbSize;
        public uint hwnd;
        public uint uID;
        public uint uFlags;
        public uint uCallbackMessage;
        public uint hIcon;
        public string szTip;
        public uint dwState;
        public uint dwStateMask;
        public string szInfo;
        public uint uTimeoutOrVersion;
        public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public uint hBalloonIcon;
    }

    /// <summary>
    /// The leading fields every NOTIFYICONDATA version shares, as received by the taskbar.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NID_BASE
    {
        public uint cbSize;
        public uint hwnd;
        public uint uID;
        public uint uFlags;
        public uint uCallbackMessage;
        public uint hIcon;
    }

    /// <summary>
    /// NOTIFYICONDATAW of shell version 6 (without the balloon icon), as received by the taskbar.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct NID_6W
    {
        public uint cbSize;
        public uint hwnd;
        public uint uID;
        public uint uFlags;
        public uint uCallbackMessage;
        public uint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szTip;
        public uint dwState;
        public uint dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szInfo;
        public uint uTimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
    }

    /// <summary>
    /// NOTIFYICONDATAW with the balloon icon (shell version 7 on), as received by the taskbar.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct NID_7W
    {
        public uint cbSize;
        public uint hwnd;
        public uint uID;
        public uint uFlags;
        public uint uCallbackMessage;
        public uint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szTip;
        public uint dwState;
        public uint dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szInfo;
        public uint uTimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public uint hBalloonIcon;
    }

    /// <summary>
    /// Request of Shell_NotifyIconGetRect as received by the taskbar: message 1 asks for the
    /// position, 2 for the size of the icon.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NOTIFYICONIDENTIFIER
    {
        public uint dwMagic;
        public uint dwMessage;
        public uint cbSize;
        public uint hwnd;
        public uint uID;
        public Guid guidItem;
    }

    /// <summary>
    /// APPBARDATA as received by the taskbar (32-bit window handle, 64-bit lParam).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct _APPBARDATAV2
    {
        public uint cbSize;
        public int hWnd;
        public uint uCallbackMessage;
        public ABE uEdge;
        public RECT rc;
        public long lParam;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct SHFILEOPSTRUCT
    {
        public nint hwnd;
        public FO wFunc;
        public nint pFrom;
        public nint pTo;
        public FOF fFlags;
        public int fAnyOperationsAborted;
        public nint hNameMappings;
        public string lpszProgressTitle;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct SHFILEINFO
    {
        public nint hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }
}
