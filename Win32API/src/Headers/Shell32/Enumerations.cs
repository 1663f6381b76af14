namespace Win32API.Headers.Shell32.Enumerations
{
    /// <summary>
    /// RegisterShellHook types.
    /// </summary>
    public enum RSH
    {
        /// <summary>RSH_DEREGISTER.</summary>
        UnRegisterShellHook = 0,
        /// <summary>RSH_REGISTER: the window receives the shell hook messages.</summary>
        ShellHook = 1,
        /// <summary>RSH_REGISTER_TASKMAN: also makes the window the task window the system notifies.</summary>
        AutoHideHook = 3,
    }

    /// <summary>
    /// Shell hook codes (WPARAM of the SHELLHOOK message).
    /// </summary>
    public enum HSHELL
    {
        WINDOWCREATED = 1,
        WINDOWDESTROYED = 2,
        WINDOWACTIVATED = 4,
        REDRAW = 6,
        APPCOMMAND = 12,
        WINDOWREPLACED = 13,
        WINDOWREPLACING = 14,
        HIGHBIT = 0x8000,
        FLASH = REDRAW | HIGHBIT,
        RUDEAPPACTIVATED = WINDOWACTIVATED | HIGHBIT,
    }
}

namespace Win32API.Headers.Shell32.Enumerations
{
    /// <summary>
    /// Kind of a WM_COPYDATA request sent to the taskbar window (COPYDATASTRUCT.dwData).
    /// </summary>
    public enum TRAY_MESSAGE
    {
        AppBar = 0,
        TrayIcon = 1,
        Inproc = 2,
        IconIdentifier = 3,
    }

    /// <summary>
    /// Shell_NotifyIcon actions.
    /// </summary>
    public enum NIM
    {
        Add = 0,
        Modify = 1,
        Delete = 2,
        SetFocus = 3,
        SetVersion = 4,
    }

    /// <summary>
    /// App bar messages (SHAppBarMessage).
    /// </summary>
    public enum ABM
    {
        New = 0,
        Remove = 1,
        GetState = 4,
        GetAutoHideBar = 7,
        SetAutoHideBar = 8,
        GetAutoHideBarEx = 11,
        SetAutoHideBarEx = 12,
    }

    /// <summary>
    /// App bar edges.
    /// </summary>
    public enum ABE : uint
    {
        LEFT = 0,
        TOP = 1,
        RIGHT = 2,
        BOTTOM = 3,
    }

    /// <summary>
    /// SHFileOperation functions.
    /// </summary>
    public enum FO : uint
    {
        MOVE = 0x0001,
        COPY = 0x0002,
        DELETE = 0x0003,
        RENAME = 0x0004,
    }

    /// <summary>
    /// SHFileOperation flags.
    /// </summary>
    [Flags]
    public enum FOF : ushort
    {
        SIMPLEPROGRESS = 0x0100,
    }

    /// <summary>
    /// System image list sizes (SHGetImageList).
    /// </summary>
    public enum SHIL
    {
        SHIL_LARGE = 0,
        SHIL_SMALL = 1,
        SHIL_EXTRALARGE = 2,
        SHIL_JUMBO = 4,
    }

    /// <summary>
    /// Shell item attributes.
    /// </summary>
    [Flags]
    public enum SFGAO : uint
    {
        HIDDEN = 0x00080000,
    }

    /// <summary>
    /// SHGetFileInfo flags.
    /// </summary>
    [Flags]
    public enum SHGFI : uint
    {
        PIDL = 0x000000008,
        DISPLAYNAME = 0x000000200,
        TYPENAME = 0x000000400,
        ATTRIBUTES = 0x000000800,
        SYSICONINDEX = 0x000004000,
    }
}
