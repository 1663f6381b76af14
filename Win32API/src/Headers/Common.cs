using System.Runtime.InteropServices;

namespace Win32API.Headers
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        /// <summary>
        /// Sequential x then y, two 32-bit ints, matching the native POINT.
        /// </summary>
        public int x;
        public int y;
    }

    /// <summary>
    /// Class contexts of CoCreateInstance.
    /// </summary>
    [Flags]
    public enum CLSCTX : uint
    {
        INPROC_SERVER = 0x1,
        INPROC_HANDLER = 0x2,
        CLSCTX_LOCAL_SERVER = 0x4,
    }

    public enum DWMWINDOWATTRIBUTE : uint
    {
        DWMWA_CLOAKED = 14,
    }
}
