namespace BelvaZo.Core
{
    public static class OsHelper
    {
        /// <summary>
        /// True on Windows, where the Win32 calls are used; elsewhere System.IO takes over.
        /// </summary>
        public static bool IsUnderWindows => OperatingSystem.IsWindows();
    }
}
