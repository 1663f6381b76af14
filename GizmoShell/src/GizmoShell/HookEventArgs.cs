#nullable enable

namespace GizmoShell;

/// <summary>
/// Event Args for the event that is fired after the hook has been triggered by an event.
/// </summary>
public class HookEventArgs : EventArgs
{
	/// <summary>
	/// Raw hook code and parameters, passed on as received.
	/// </summary>
	public int HookCode;
	public nint wParam;
	public nint lParam;
}
