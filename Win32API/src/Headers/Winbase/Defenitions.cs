namespace Win32API.Headers.Winbase.Defenitions
{
    [Flags]
    public enum MOVE_FILE_FLAGS : uint
    {
        MOVEFILE_REPLACE_EXISTING = 0x00000001,
    }

    public enum GET_FILEEX_INFO_LEVELS
    {
        GetFileExInfoStandard = 0,
    }

    public enum LOGON_TYPE
    {
        /// <summary>
        /// The token uses the given credentials only for outbound network access; the local
        /// identity stays unchanged.
        /// </summary>
        LOGON32_LOGON_NEW_CREDENTIALS = 9,
    }

    public enum LOGON_PROVIDER
    {
        LOGON32_PROVIDER_WINNT50 = 3,
    }
}
