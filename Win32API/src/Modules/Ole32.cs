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

        [DllImport(DLL)]
        public static extern HRESULT CoCreateInstance(in Guid rclsid, [MarshalAs(UnmanagedType.IUnknown)] object pUnkOuter, CLSCTX dwClsContext,
            in Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);
    }
}
