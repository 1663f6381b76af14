using System.Diagnostics;
using System.Text;
using Win32API.Headers;
using Win32API.Modules;
using static Win32API.Headers.WinUser.Enumerations;
using Macros = Win32API.Headers.WinUser.Macros.Macros;

namespace GizmoShell;

public partial class WindowInfo
{
	/// <summary>
	/// 	Gets or sets the window text. It is read with WM_GETTEXT within <see cref="MessageTimeout"/>,
	/// 	so a hung window gives the last title read.
	/// </summary>
	public string Title
	{
		get
		{
			if (SendMessageTimeout((uint)WindowMessages.WM_GETTEXTLENGTH, IntPtr.Zero, IntPtr.Zero, SMTO.ABORTIFHUNG, MessageTimeout, out var length) != IntPtr.Zero)
			{
				var buffer = new StringBuilder((int)length + 1);
				if (SendMessageTimeout((uint)WindowMessages.WM_GETTEXT, buffer.Capacity, buffer, SMTO.ABORTIFHUNG, MessageTimeout, out _) != IntPtr.Zero)
					title = buffer.ToString();
			}
			return title;
		}
		set
		{
			if (!User32.SetWindowText(Handle, value)) Shell.ThrowLastException();
			title = value;
			RaisePropertyChanged("Title");
		}
	}

	/// <summary>
	/// Shows the window menu of the window at the specified screen point.
	/// </summary>
	/// <returns>True if the request was posted, false otherwise.</returns>
	public bool ShowContextMenu(POINT pos)
	{
		return PostMessage((uint)WindowMessages.WM_POPUPSYSTEMMENU, IntPtr.Zero, Macros.MakeLParam(pos.x, pos.y));
	}

	/// <summary>
	/// 	Waits for a top-level window of the process with the specified title (synchronous).
	/// </summary>
	/// <param name="process">The process.</param>
	/// <param name="title">The window title, compared ignoring case.</param>
	/// <param name="timeOut">The timeout in milliseconds.</param>
	/// <param name="throwOnErrors">
	/// 	if set to <c>true</c> exceptions will be throwned in case of an error.
	/// </param>
	/// <returns>True if the window exists, false otherwise (also when the process has exited).</returns>
	public static bool WaitForWindowCreated(Process process, string title, int timeOut, bool throwOnErrors = false)
	{
		if (process == null)
			throw new ArgumentNullException(nameof(process));

		var localClock = 100;
		var timeLeft = TimeSpan.FromMilliseconds(timeOut);
		while (timeLeft.TotalMilliseconds > 0)
		{
			try
			{
				if (process.HasExited)
					return false;

				if (System.Linq.Enumerable.Any(WindowEnumerator.ListWindows(process.Id), x => string.Compare(x.Title, title, true) == 0))
					return true;

				System.Threading.Thread.Sleep(localClock);
				timeLeft = timeLeft.Subtract(TimeSpan.FromMilliseconds(localClock));
			}
			catch
			{
				if (throwOnErrors) throw;
				break;
			}
		}
		return false;
	}
}
