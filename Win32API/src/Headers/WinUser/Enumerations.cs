namespace Win32API.Headers.WinUser
{
    /// <summary>
    /// winuser.h enumerations, imported with <c>using static</c>.
    /// </summary>
    public static partial class Enumerations
    {
        /// <summary>
        /// Win event ids (SetWinEventHook range).
        /// </summary>
        public enum EVENT : uint
        {
            EVENT_MIN = 0x00000001,
            EVENT_MAX = 0x7FFFFFFF,
        }

        /// <summary>
        /// SetWinEventHook flags.
        /// </summary>
        [Flags]
        public enum WINEVENT : uint
        {
            WINEVENT_OUTOFCONTEXT = 0x0000,
        }

        /// <summary>
        /// ShowWindow commands.
        /// </summary>
        public enum SW
        {
            HIDE = 0,
            SW_HIDE = HIDE,
            MAXIMIZE = 3,
            SHOW = 5,
            SW_SHOW = SHOW,
            MINIMIZE = 6,
            RESTORE = 9,
            FORCEMINIMIZE = 11,
        }

        /// <summary>
        /// SetWindowPos flags.
        /// </summary>
        [Flags]
        public enum SWP : uint
        {
            NOSIZE = 0x0001,
            NOMOVE = 0x0002,
            ASYNCWINDOWPOS = 0x4000,
        }

        /// <summary>
        /// Special insert-after handles of SetWindowPos.
        /// </summary>
        public enum HWND
        {
            TOP = 0,
            BOTTOM = 1,
            TOPMOST = -1,
            NOTOPMOST = -2,
        }

        /// <summary>
        /// Window styles.
        /// </summary>
        [Flags]
        public enum WS : uint
        {
            WS_VISIBLE = 0x10000000,
        }

        /// <summary>
        /// GetWindowLong indexes.
        /// </summary>
        public enum GWL
        {
            EXSTYLE = -20,
            STYLE = -16,
        }

        /// <summary>
        /// GetAncestor flags.
        /// </summary>
        public enum GA : uint
        {
            PARENT = 1,
            GA_PARENT = PARENT,
        }

        /// <summary>
        /// SystemParametersInfo actions.
        /// </summary>
        public enum SPI : uint
        {
            SPI_SETMINIMIZEDMETRICS = 0x002C,
            SPI_SETWORKAREA = 0x002F,
            SPI_GETWORKAREA = 0x0030,
        }

        /// <summary>
        /// SendMessageTimeout flags.
        /// </summary>
        [Flags]
        public enum SMTO : uint
        {
            ABORTIFHUNG = 0x0002,
        }

        /// <summary>
        /// Arrangement of minimized windows (MINIMIZEDMETRICS.iArrange).
        /// </summary>
        [Flags]
        public enum ARW
        {
            ARW_BOTTOMLEFT = 0x0000,
            ARW_HIDE = 0x0008,
        }

        /// <summary>
        /// Messages a window procedure handles.
        /// </summary>
        public enum WM
        {
            CreateProc = 0x0001,
            Destroy = 0x0002,
            CopyData = 0x004A,
        }

        /// <summary>
        /// Messages sent to other windows.
        /// </summary>
        public enum WindowMessages : uint
        {
            WM_GETTEXT = 0x000D,
            WM_GETTEXTLENGTH = 0x000E,
            WM_CLOSE = 0x0010,
            WM_INPUTLANGCHANGEREQUEST = 0x0050,
            /// <summary>Shows the window menu at the screen point in lParam.</summary>
            WM_POPUPSYSTEMMENU = 0x0313,
            WM_PRINT = 0x0317,
        }

        /// <summary>
        /// WM_PRINT options.
        /// </summary>
        [Flags]
        public enum DrawingOptions
        {
            PRF_CLIENT = 0x0004,
        }
    }
}
