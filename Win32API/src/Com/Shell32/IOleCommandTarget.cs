using System.Runtime.InteropServices;

namespace Win32API.Com.Shell32
{
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("b722bccb-4e68-101b-a2bc-00aa00404770")]
    public interface IOleCommandTarget
    {
        /// <summary>
        /// Kept for the interface layout; prgCmds points to an OLECMD array.
        /// </summary>
        [PreserveSig]
        int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, IntPtr prgCmds, IntPtr pCmdText);

        [PreserveSig]
        int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdExecOpt, ref object pvarargIn, ref object pvarargOut);
    }
}
