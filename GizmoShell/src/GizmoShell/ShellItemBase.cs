/*
 * Base for shell items, adding an Update event to property-change notification.
 */
using SharedLib;

namespace GizmoShell;

public class ShellItemBase : PropertyChangedBase, IShellItemBase
{
	public event EventHandler? Update;

	protected void RaiseUpdateEvent()
	{
		this.Update?.Invoke(this, new EventArgs());
	}
}
