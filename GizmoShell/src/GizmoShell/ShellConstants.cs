namespace GizmoShell
{
    /// <summary>
    /// Notify icon flags (NOTIFYICONDATA.uFlags) and the mouse messages posted to tray icon owners.
    /// </summary>
    public static class ShellConstants
    {
        public const uint NIF_MESSAGE = 0x00000001;
        public const uint NIF_ICON = 0x00000002;
        public const uint NIF_TIP = 0x00000004;
        public const uint NIF_STATE = 0x00000008;
        public const uint NIF_INFO = 0x00000010;
        public const uint NIF_GUID = 0x00000020;
        public const uint NIF_SHOWTIP = 0x00000080;

        public const int WM_RBUTTONDOWN = 0x0204;
        public const int WM_RBUTTONUP = 0x0205;
    }
}
