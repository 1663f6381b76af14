/*
 * Payload of TrayIconEvent: the event kind, derived details and raw icon record.
 */
using System.Windows.Forms;

namespace Gizmo.Shell;

public class TrayNotifyIconEventArgs : EventArgs
{
	public TrayNotifyIconEventType EventType { get; init; }
	public TrayNotifyIconInfo Info { get; init; }
	public TrayNotifyIcon Icon { get; init; }
}
