/*
 * Hidden native window that listens for the system-wide "TaskbarCreated" message and raises
 * TaskBarCreated each time it arrives; creating the handle in the constructor starts the
 * listening.
 */
#nullable enable

using System.Windows.Forms;

using Win32API.Modules;

namespace Gizmo.Shell;

public class TaskBarCratedMonitor : NativeWindow
{
	public event EventHandler<EventArgs>? TaskBarCreated;

	private uint TaskBarCreatedMessageId { get; set; }

	public TaskBarCratedMonitor()
	{
		CreateParams creationParameters = new CreateParams
		{
			Caption = "TaskBarCreationMonitorWindow"
		};
		CreateHandle(creationParameters);
	}

	protected override void WndProc(ref Message m)
	{
		// Message 1 triggers registration, and the returned id is what every later message is
		// compared against.
		if (m.Msg == 1)
		{
			TaskBarCreatedMessageId = User32.RegisterWindowMessage("TaskbarCreated");
		}
		else if (m.Msg == (int)TaskBarCreatedMessageId)
		{
			TaskBarCreated?.Invoke(this, new EventArgs());
		}

		base.WndProc(ref m);
	}
}
