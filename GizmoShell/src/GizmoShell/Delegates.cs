using System.Drawing;
using System.Windows.Forms;

namespace GizmoShell
{
    public delegate void WorkingAreaChnagedDelegate(Rectangle area);

    public delegate void ShellExceptionDelegate(Exception ex);

    public delegate void UserIdleDelegate(UserIdleEventArgs args);

    public delegate void ShellNotifyIconEventDelegate(IShellNotifyIcon icon);

    /// <summary>
    /// Message here is the Windows Forms window message struct.
    /// </summary>
    public delegate void WindowMessageDlegeate(Message m);
}
