using System.Diagnostics;
using System.Windows.Media;

namespace GizmoShell
{
    /// <summary>
    /// A tray icon registered with the shell tray.
    /// </summary>
    public interface IShellNotifyIcon
    {
        /// <summary>
        /// Icon is a WPF ImageSource, so implementers depend on the WPF media types.
        /// </summary>
        ImageSource Icon { get; }
        string ToolTip { get; }
        IntPtr Hwnd { get; }
        uint Id { get; }
        int ProcessId { get; }
        Process Process { get; }
        bool IsVisible { get; }

        void LeftClick();
        void RightClick();
        void DoubleClick();
    }

    public interface IShellItemBase
    {
        /// <summary>
        /// Update uses plain EventHandler, so it carries no payload.
        /// </summary>
        event EventHandler Update;
    }

    /// <summary>
    /// A top-level window.
    /// </summary>
    public interface IWindowInfo
    {
        nint Handle { get; }
        string Title { get; set; }
        string ClassName { get; }
        bool IsVisible { get; set; }
        int ProcessId { get; }
        bool Close();
    }
}
