using System.Runtime.InteropServices;
using Win32API.Headers;
using static Win32API.Headers.WinUser.Enumerations;

namespace Win32API.Headers.WinUser.Structures
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WINDOWINFO
    {
        /// <summary>
        /// cbSize must be set to the structure size before GetWindowInfo.
        /// </summary>
        public uint cbSize;
        public RECT rcWindow;
        public RECT rcClient;
        public uint dwStyle;
        public uint dwExStyle;
        public uint dwWindowStatus;
        public uint cxWindowBorders;
        public uint cyWindowBorders;
        public ushort atomWindowType;
        public ushort wCreatorVersion;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MINIMIZEDMETRICS
    {
        /// <summary>
        /// cbSize must be set before passing this to SystemParametersInfo.
        /// </summary>
        public uint cbSize;
        public int iWidth;
        public int iHorzGap;
        public int iVertGap;
        public ARW iArrange;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct LASTINPUTINFO
    {
        public uint cbSize;
        /// <summary>
        /// dwTime is a millisecond tick count, so it wraps after about 49.7 days.
        /// </summary>
        public uint dwTime;
    }

    /// <summary>
    /// A class, so RegisterClassEx receives it by pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public class WNDCLASSEX
    {
        public uint cbSize;
        public uint style;
        /// <summary>
        /// The delegate becomes a native function pointer, and the caller must keep it reachable
        /// while the class stays registered.
        /// </summary>
        public WndProc lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public nint hInstance;
        public nint hIcon;
        public nint hCursor;
        public nint hbrBackground;
        public string lpszMenuName;
        public string lpszClassName;
        public nint hIconSm;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct COPYDATASTRUCT
    {
        public nint dwData;
        /// <summary>
        /// This is the number of bytes at lpData, and only those are valid.
        /// </summary>
        public uint cbData;
        public nint lpData;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WINDOWPOS
    {
        public nint hwnd;
        public nint hwndInsertAfter;
        public int x;
        public int y;
        public int cx;
        public int cy;
        public uint flags;
    }
}
