namespace Win32API.Headers.Shlobj.Defenitions
{
    /// <summary>
    /// Shell special folder ids (shlobj.h).
    /// </summary>
    public enum CSIDL
    {
        /// <summary>
        /// The shell reads only the numeric values, so each must match shlobj.h exactly.
        /// </summary>
        CSIDL_INTERNET = 0x0001,
        CSIDL_CONTROLS = 0x0003,
        CSIDL_PERSONAL = 0x0005,
        CSIDL_BITBUCKET = 0x000A,
        CSIDL_MYMUSIC = 0x000D,
        CSIDL_MYVIDEO = 0x000E,
        CSIDL_DRIVES = 0x0011,
        CSIDL_NETWORK = 0x0012,
        CSIDL_MYPICTURES = 0x0027,
    }
}
