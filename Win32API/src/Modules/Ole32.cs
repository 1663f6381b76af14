using System.Runtime.InteropServices;
using Win32API.Headers;

namespace Win32API.Modules
{
    /// <summary>
    /// ole32.dll functions.
    /// </summary>
    public static class Ole32
    {
        private const string DLL = "ole32.dll";

        [DllImport(DLL, EntryPoint = "CoCreateInstance")]
        private static extern int CoCreateInstanceNative(ref Guid rclsid, [MarshalAs(UnmanagedType.IUnknown)] object pUnkOuter, CLSCTX dwClsContext,
            ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);

        /// <summary>
        /// The native call takes GUID pointers. These parameters are copies, so the caller's Guids
        /// are never modified.
        /// </summary>
        public static HRESULT CoCreateInstance(Guid rclsid, object pUnkOuter, CLSCTX dwClsContext, Guid riid, out object ppv)
            => CoCreateInstanceNative(ref rclsid, pUnkOuter, dwClsContext, ref riid, out ppv);
    }
}
