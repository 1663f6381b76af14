/*
 * Exception type for shell context-menu failures, with an optional message.
 */
namespace GizmoShell;

public class ShellContextMenuException : Exception
{
	public ShellContextMenuException()
	{
	}

	public ShellContextMenuException(string message)
		: base(message)
	{
	}
}
