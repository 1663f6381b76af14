namespace Win32API.Headers.WinUser.Macros
{
    /// <summary>
    /// MAKEWPARAM and MAKELPARAM: the low word in bits 0-15, the high word in bits 16-31.
    /// </summary>
    public static class Macros
    {
        public static IntPtr MakeWParam(int low, int high) => (IntPtr)MakeLong(low, high);

        public static IntPtr MakeLParam(int low, int high) => (IntPtr)MakeLong(low, high);

        private static int MakeLong(int low, int high) => (low & 0xFFFF) | ((high & 0xFFFF) << 16);
    }
}
