using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using Win32API.Headers;
using static Win32API.Headers.WinUser.Enumerations;
using Win32API.Modules;
using Point=System.Drawing.Point;
using Rectangle=System.Drawing.Rectangle;
using Size=System.Drawing.Size;

namespace GizmoShell;

/// <summary>
/// 	Provides easy access to oft-needed Win32 API functions.
/// </summary>
public partial class WindowInfo : SharedLib.PropertyChangedNotificator, IWin32Window, IWindowInfo
{
	/// <summary>
	/// 	Initialises a new instance of the <see cref="WindowInfo"/> class with default
	/// 	size and position.
	/// </summary>
	/// <param name="hwnd">The HWND to wrap</param>
	public WindowInfo(nint hwnd)
	{
		// Both fields already have initialisers; these lines set the same values again. A zero
		// handle is rejected before it is stored.
		timeOut = 100;
		title = String.Empty;

		// Validate window handle
		if (hwnd == IntPtr.Zero)
			throw new ArgumentException("Specified window handle is invalid.", nameof(hwnd));
		Handle = hwnd;
	}

	/// <summary>
	/// 	Gets or sets the timeout in milliseconds for SendMessage calls. Default is 100ms.
	/// </summary>
	public uint MessageTimeout
	{
		get
		{
			return timeOut;
		}
		set
		{
			timeOut = value;
			// The event name raised here differs from the property name MessageTimeout.
			RaisePropertyChanged("Timeout");
		}
	}

	/// <summary>
	/// 	Gets the window handle.
	/// </summary>
	public nint Handle
	{
		get => hWnd;
		protected set
		{
			hWnd = value;
			RaisePropertyChanged("Handle");
		}
	}

	/// <summary>
	/// 	Gets the parent window's handle.
	/// </summary>
	public nint ParentHandle => User32.GetAncestor(Handle, GA.PARENT);

	/// <summary>
	/// 	Gets the window class name.
	/// </summary>
	public string ClassName
	{
		get
		{
			var buffer = new StringBuilder(256);
			// A zero return is treated as failure, and the thread's last Win32 error is thrown.
			// Class names longer than 255 characters would be cut to fit the buffer.
			if (User32.GetClassName(Handle, buffer, buffer.Capacity) == 0) Shell.ThrowLastException();
			return buffer.ToString();
		}
	}

	/// <summary>
	/// 	Gets a value indicating whether the window is enabled or disabled.
	/// </summary>
	public bool IsEnabled
	{
		get => User32.IsWindowEnabled(Handle);
		set
		{
			// EnableWindow returns whether the window was disabled before the call, not whether
			// the call succeeded, so false is returned for a window that was already enabled.
			User32.EnableWindow(Handle, value);
		}
	}

	/// <summary>
	/// 	Gets a value indicating whether the window is visible or not.
	/// </summary>
	public bool IsVisible
	{
		get => User32.IsWindowVisible(Handle);
		set
		{
			if (value)
				User32.ShowWindow(Handle, SW.SHOW);
			else
				User32.ShowWindow(Handle, SW.HIDE);
		}
	}

	/// <summary>
	/// 	Gets the minimised (iconic) status of the window.
	/// </summary>
	public bool IsMinimized => User32.IsIconic(Handle);

	/// <summary>
	/// 	Gets the maximised (zoomed) status of the window.
	/// </summary>
	public bool IsMaximized => User32.IsZoomed(Handle);

	/// <summary>
	/// 	Gets a value indicating whether the window is the foreground window.
	/// </summary>
	public bool IsActive => User32.GetForegroundWindow() == Handle;

	/// <summary>
	/// 	Sets the window region.
	/// </summary>
	public System.Drawing.Region Region
	{
		set
		{
			// Apply region to window
			if (null != value)
			{
				using var graphics = System.Drawing.Graphics.FromHwnd(Handle);
				User32.SetWindowRgn(Handle, value.GetHrgn(graphics), true);
			}
		}
	}

	/// <summary>
	/// 	Gets the bounding rectangle of the window.
	/// </summary>
	public Rectangle Rectangle
	{
		get
		{
			if (!User32.GetWindowRect(Handle, out var rect)) Shell.ThrowLastException();
			return Rectangle.FromLTRB(rect.left, rect.top, rect.right, rect.bottom);
		}
		set => MoveWindow(value);
	}

	/// <summary>
	/// 	Gets the size of the window in pixels.
	/// </summary>
	public Size Size
	{
		get => Rectangle.Size;
		// Each setter reads Rectangle several times. Every read is a new GetWindowRect call, and
		// the new rectangle is applied asynchronously through MoveWindow. Reads made right after a
		// set may still return the old bounds.
		set => Rectangle = new Rectangle(Rectangle.X, Rectangle.Y, value.Width, value.Height);
	}

	/// <summary>
	/// 	Gets the width of the window in pixels.
	/// </summary>
	public int Width
	{
		get => Rectangle.Width;
		set => Rectangle = new Rectangle(Rectangle.X, Rectangle.Y, value, Rectangle.Height);
	}

	/// <summary>
	/// 	Gets the height of the window in pixels.
	/// </summary>
	public int Height
	{
		get => Rectangle.Height;
		set => Rectangle = new Rectangle(Rectangle.X, Rectangle.Y, Rectangle.Width, value);
	}

	/// <summary>
	/// 	Gets the top co-ordinate of the window in pixels.
	/// </summary>
	public int Top
	{
		get => Rectangle.Top;
		set => Rectangle = new Rectangle(Rectangle.X, value, Width, Height);
	}

	/// <summary>
	/// 	Gets the left co-ordinate of the window in pixels.
	/// </summary>
	public int Left
	{
		get => Rectangle.Left;
		set => Rectangle = new Rectangle(value, Rectangle.Y, Width, Height);
	}

	/// <summary>
	/// 	Gets the location of the window in pixels.
	/// </summary>
	public Point Location
	{
		get => Rectangle.Location;
		set => Rectangle = new Rectangle(value.X, value.Y, Width, Height);
	}

	/// <summary>
	/// 	Gets a value indicating whether the window is not responding (hung).
	/// </summary>
	public bool NotResponding => User32.IsHungAppWindow(Handle);

	/// <summary>
	/// 	Gets the process associated with the window.
	/// </summary>
	public Process Process => Shell.GetWindowProcess(Handle);

	/// <summary>
	/// 	Gets the process ID associated with the window.
	/// </summary>
	public int ProcessId => Shell.GetWindowProcessId(Handle);

	/// <summary>
	/// 	Gets the thread ID associated with the window.
	/// </summary>
	public int ThreadId => Shell.GetWindowThreadId(Handle);

	/// <summary>
	/// 	Gets the path and filename of the module that a window belongs to.
	/// </summary>
	public string ModuleName
	{
		get
		{
			var buffer = new StringBuilder(256);

			// Try Win32 API
			try
			{
				if (PsApi.GetModuleFileNameEx(Process.Handle, IntPtr.Zero, buffer, (uint)buffer.Capacity) != 0)
				{
					return buffer.ToString();
				}
			}
			catch (System.ComponentModel.Win32Exception)
			{
			}

			buffer.Clear();

			// Try the ManagementObject class
			try
			{
				var searcher = new System.Management.ManagementObjectSearcher("Select * from Win32_Process Where ProcessID = '" + ProcessId + "'");
				var processes = System.Linq.Enumerable.OfType<System.Management.ManagementObject>(searcher.Get());
				// SingleOrDefault throws if the query returns more than one match. Only
				// ManagementException is caught here, so any other failure propagates to the
				// caller.
				if (System.Linq.Enumerable.Count(processes) > 0)
					buffer.Append(System.Linq.Enumerable.SingleOrDefault(processes)["ExecutablePath"]);
			}
			catch (System.Management.ManagementException)
			{
				buffer.Clear();
			}

			return buffer.ToString();
		}
	}

	/// <summary>
	/// 	User32.SendMessage simulation for sending window messages.
	/// </summary>
	/// <param name="m">The message.</param>
	/// <returns>The system's return value</returns>
	public nint SendMessage(Message m)
	{
		return SendMessage((uint)m.Msg, m.WParam, m.LParam);
	}

	/// <summary>
	/// 	User32.SendMessage simulation for sending window messages.
	/// </summary>
	/// <param name="msg">The message identifier.</param>
	/// <param name="wParam">The wParam.</param>
	/// <param name="lParam">The lParam.</param>
	/// <returns>The system's return value</returns>
	public nint SendMessage(uint msg, nint wParam, nint lParam)
	{
		return User32.SendMessage(Handle, msg, wParam, lParam);
	}

	/// <summary>
	/// 	User32.PostMessage simulation for sending window messages.
	/// </summary>
	/// <param name="m">The message.</param>
	/// <returns>The system's return value</returns>
	public bool PostMessage(Message m)
	{
		return PostMessage((uint)m.Msg, m.WParam, m.LParam);
	}

	/// <summary>
	/// 	User32.PostMessage simulation for sending window messages.
	/// </summary>
	/// <param name="msg">The message identifier.</param>
	/// <param name="wParam">The wParam.</param>
	/// <param name="lParam">The lParam.</param>
	/// <returns>The system's return value</returns>
	public bool PostMessage(uint msg, nint wParam, nint lParam)
	{
		return User32.PostMessage(Handle, msg, wParam, lParam);
	}

	/// <summary>
	/// 	User32.SendMessageTimeout simulation for senting window messages.
	/// </summary>
	/// <param name="m">The message.</param>
	/// <param name="flags">The flags.</param>
	/// <param name="timeOut">The time out.</param>
	/// <param name="lpwResult">The LPW result.</param>
	/// <returns>The system's return value</returns>
	public nint SendMessageTimeout(Message m, SMTO flags, uint timeOut, out nint lpwResult)
	{
		return SendMessageTimeout((uint)m.Msg, m.WParam, m.LParam, flags, timeOut, out lpwResult);
	}

	/// <summary>
	/// 	User32.SendMessageTimeout simulation for senting window messages.
	/// </summary>
	/// <param name="msg">The message identifier.</param>
	/// <param name="wParam">The wParam.</param>
	/// <param name="lParam">The lParam.</param>
	/// <param name="flags">The flags.</param>
	/// <param name="timeOut">The time out.</param>
	/// <param name="lpwResult">The LPW result.</param>
	/// <returns>The system's return value</returns>
	public nint SendMessageTimeout(uint msg, nint wParam, nint lParam, SMTO flags, uint timeOut, out nint lpwResult)
	{
		return User32.SendMessageTimeout(Handle, msg, wParam, lParam, flags, timeOut, out lpwResult);
	}

	/// <summary>
	/// 	User32.SendMessageTimeout simulation for senting window messages.
	/// </summary>
	/// <param name="msg">The message identifier.</param>
	/// <param name="wParam">The wParam.</param>
	/// <param name="lParam">The string buffer containing the lParam.</param>
	/// <param name="flags">The flags.</param>
	/// <param name="timeOut">The time out.</param>
	/// <param name="lpwResult">The LPW result.</param>
	/// <returns>The system's return value</returns>
	public nint SendMessageTimeout(uint msg, nint wParam, StringBuilder lParam, SMTO flags, uint timeOut, out nint lpwResult)
	{
		return User32.SendMessageTimeout(Handle, msg, wParam, lParam, flags, timeOut, out lpwResult);
	}

	/// <summary>
	/// 	Sends the <see cref="WindowMessages.WM_CLOSE"/> message to the window.
	/// </summary>
	/// <returns>True if the message was sent successfully, false otherwise</returns>
	public bool Close()
	{
		// Because SendMessage blocks until the window handles WM_CLOSE, this can hang on an
		// unresponsive window. A return value of zero is taken as success.
		return SendMessage((uint)WindowMessages.WM_CLOSE, IntPtr.Zero, IntPtr.Zero) == IntPtr.Zero;
	}

	/// <summary>
	/// 	Posts the <see cref="WindowMessages.WM_CLOSE"/> message to the window.
	/// </summary>
	public void PostClose()
	{
		PostMessage((uint)WindowMessages.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
	}

	/// <summary>
	/// 	Destroys the window.
	/// </summary>
	/// <returns>True if succeeded, false otherwise.</returns>
	public bool Destroy()
	{
		return User32.DestroyWindow(Handle);
	}

	/// <summary>
	/// 	Minimizes the window.
	/// </summary>
	/// <param name="force">
	/// 	If true the window will be minimized asynchronously, even if the
	/// 	specified <see cref="WindowInfo"/> doesn't respond.
	/// </param>
	/// <returns>True if succeeded, false otherwise.</returns>
	public bool Minimize(bool force = false)
	{
		// ShowWindowAsync does not wait for the target thread, so the result is not checked and
		// this always reports true, whether or not the window actually changed state.
		SetWindowStateAsync(force ? SW.FORCEMINIMIZE : SW.MINIMIZE);
		return true;
	}

	/// <summary>
	/// Maximizes the window.
	/// </summary>
	/// <returns>True if succeeded, false otherwise.</returns>
	public bool Maximize()
	{
		SetWindowStateAsync(SW.MAXIMIZE);
		// We need to force active window because the window won't be restored is the user moved mouse during maximize (under WinXP)
		return Activate();
	}

	/// <summary>
	/// Activate (set focus, foreground) the window.
	/// </summary>
	/// <returns>True if succeeded, false otherwise.</returns>
	public bool Activate()
	{
		return User32.SetForegroundWindow(Handle);
	}

	/// <summary>
	/// 	Restores the window from minimize state.
	/// </summary>
	/// <param name="previousActive">if set to <c>true</c> and the window is not minimized, the window is minimized; otherwise it is switched to.</param>
	/// <returns>True if succeeded, false otherwise.</returns>
	public bool Restore(bool previousActive = false)
	{
		// There are three cases. If the window is not minimised and previousActive is true, it is
		// minimised asynchronously. If it is not minimised and previousActive is false, it is
		// switched to, and the method reports true without checking the result. Only a minimised
		// window gets the asynchronous restore.
		if (!User32.IsIconic(Handle) & previousActive)
			return User32.ShowWindowAsync(Handle, (int)SW.MINIMIZE);
		else if (!User32.IsIconic(Handle) & !previousActive)
		{
			SwitchTo(false);
			return true;
		}
		return User32.ShowWindowAsync(Handle, (int)SW.RESTORE);
	}

	/// <summary>
	/// Shows the context menu.
	/// </summary>
	/// <returns>True if succeeded, false otherwise.</returns>
	public bool ShowContextMenu()
	{
		POINT pos = CoreLib.Tools.MouseUtilities.GetMousePosition();
		return ShowContextMenu(pos);
	}

	/// <summary>
	/// Sets the window state.
	/// </summary>
	/// <param name="state">The window state.</param>
	public void SetWindowState(SW state)
	{
		User32.ShowWindow(this.Handle, (int)state);
	}

	/// <summary>
	/// Sets the window state asynchronously.
	/// </summary>
	/// <param name="state">The window state.</param>
	public void SetWindowStateAsync(SW state)
	{
		User32.ShowWindowAsync(this.Handle, (int)state);
	}

	/// <summary>
	/// Switches to.
	/// </summary>
	/// <param name="altTab">if set to <c>true</c> [alt tab].</param>
	public void SwitchTo(bool altTab)
	{
		User32.SwitchToThisWindow(this.Handle, altTab);
	}

	/// <summary>
	/// Switch to the window.
	/// </summary>
	public void SwitchTo()
	{
		SwitchTo(false);
	}

	/// <summary>
	/// Brings the window to front.
	/// </summary>
	public void BringToFront()
	{
		if (!User32.SetForegroundWindow(Handle))
			Shell.ThrowLastException();
	}

	/// <summary>
	/// Brings the window to top.
	/// </summary>
	public bool BringToTop()
	{
		return User32.BringWindowToTop(Handle);
	}

	/// <summary>
	/// Sends the window to the back.
	/// </summary>
	public void SendToBack()
	{
		// NOMOVE and NOSIZE make the zero coordinates and size meaningless, so only the z-order
		// changes.
		if (!User32.SetWindowPos(Handle, (HWND)HWND.BOTTOM, 0, 0, 0, 0,
			SWP.NOMOVE | SWP.NOSIZE))
			Shell.ThrowLastException();
	}

	/// <summary>
	/// Makes the window the TopMost window.
	/// </summary>
	/// <param name="topMost">Set window TopMost.</param>
	public void SetTopMost(bool topMost)
	{
		if (topMost)
		{
			if (!User32.SetWindowPos(Handle, (HWND)HWND.TOPMOST, 0, 0, 0, 0,
				SWP.NOMOVE | SWP.NOSIZE))
				Shell.ThrowLastException();
		}
		else
		{
			if (!User32.SetWindowPos(Handle, (HWND)HWND.NOTOPMOST, 0, 0, 0, 0,
				SWP.NOMOVE | SWP.NOSIZE))
				Shell.ThrowLastException();
		}
	}

	/// <summary>
	/// Moves and resizes the window.
	/// </summary>
	/// <param name="rectangle">The new position and size of the window.</param>
	/// <returns>True if succeeded, false otherwise.</returns>
	public bool MoveWindow(Rectangle rectangle)
	{
		// Every move also puts the window at the top of the z-order. With ASYNCWINDOWPOS the call
		// does not block on the owning thread, so a true result does not mean the window has
		// already moved.
		return User32.SetWindowPos(Handle, HWND.TOP, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height, SWP.ASYNCWINDOWPOS);
	}

	/// <summary>
	/// 	Moves and resizes the window to fill the primary screen.
	/// </summary>
	public void FitToScreen()
	{
		FitToScreen(0, 0, Screen.PrimaryScreen.Bounds.Width, Screen.PrimaryScreen.Bounds.Height);
	}

	/// <summary>
	/// 	Moves and resizes the window to fill a specified area.
	/// </summary>
	/// <param name="x">X co-ordinate in pixels of the top left corner of the rectangle specified.</param>
	/// <param name="y">Y co-ordinate in pixels of the top left corner of the rectangle specified.</param>
	/// <param name="width">Width in pixels of the rectangle specified.</param>
	/// <param name="height">Height in pixels of the rectangle specified.</param>
	public void FitToScreen(int x, int y, int width, int height)
	{
		MoveWindow(new Rectangle(x, y, width, height));
	}

	/// <summary>
	/// 	Ends the window task.
	/// </summary>
	/// <param name="force">
	/// 	Specify <b>true</b> to simulate Task Manager's "End now!" button (<c>EndTask(foo, false, true)</c>).
	/// </param>
	/// <returns>True if succeeded, false otherwise.</returns>
	public bool EndTask(bool force)
	{
		// The second argument is always false; only force varies.
		return User32.EndTask(Handle, false, force);
	}

	/// <summary>
	/// 	Determines whether the specified handle is child of the current window.
	/// </summary>
	/// <param name="hWnd">The handle.</param>
	/// <returns>True if the specified handle is child; otherwise, false.</returns>
	public bool IsParent(nint hWnd)
	{
		// This returns true when the given handle is a descendant of this window, not when it is
		// this window's parent.
		return User32.IsChild(Handle, hWnd);
	}

	/// <summary>
	/// 	Determines whether the current window is child of the specified handle.
	/// </summary>
	/// <param name="hWnd">The handle.</param>
	/// <returns>True if the current window is child of the specified window; otherwise, false.</returns>
	public bool IsChild(nint hWnd)
	{
		return User32.IsChild(hWnd, Handle);
	}

	/// <summary>
	/// 	Allocates a managed <see cref="System.Drawing.Bitmap"/> containing a
	/// 	screenshot of the window's client area.
	/// </summary>
	/// <returns>Bitmap if succeeded, null if failed.</returns>
	public System.Drawing.Bitmap ToBitmap()
	{
		// The bitmap is sized from the whole window rectangle, while WM_PRINT is asked for the
		// client area only. The device context must be released before the bitmap is returned so
		// that the drawing is committed to it.
		var bitmap = new System.Drawing.Bitmap(Width, Height);
		var graphics = System.Drawing.Graphics.FromImage(bitmap);
		// The graphics object is never disposed. Only its device context is released here.
		SendMessage((uint)WindowMessages.WM_PRINT, graphics.GetHdc(), (IntPtr)DrawingOptions.PRF_CLIENT);
		graphics.ReleaseHdc();
		return bitmap;
	}

	/// <summary>
	/// 	Gets a value indicating whether this <see cref="WindowInfo"/> is valid.
	/// </summary>
	/// <value><c>true</c> if valid; otherwise, <c>false</c>.</value>
	public bool IsValidWindow => User32.IsWindow(Handle);

	/// <summary>
	/// 	Assigns the culture to the window.
	/// </summary>
	/// <value>The culture.</value>
	public CultureInfo Culture
	{
		get => GetCulture(Handle);
		set => SetCulture(Handle, value);
	}

	/// <summary>
	/// 	Gets the Style of the specified window.
	/// </summary>
	/// <value>The window styles.</value>
	public WS Style => (WS)(uint)User32.GetWindowLong(hWnd, GWL.STYLE);

	/// <summary>
	/// 	Gets the extended Style of the specified window.
	/// </summary>
	/// <value>The window extended styles.</value>
	public WS ExtendedStyle => (WS)(uint)User32.GetWindowLong(hWnd, GWL.EXSTYLE);

	/// <summary>
	/// Forces this window to foreground.
	/// </summary>
	public void ForceForeground()
	{
		ForceForeground(Handle, (int)SW.SHOW);
	}

	/// <summary>
	/// Forces the window to foreground.
	/// </summary>
	/// <param name="hWnd"> </param>
	/// <param name="cmdShow"> </param>
	public static void ForceForeground(IntPtr hWnd, int cmdShow = (int)SW.SHOW)
	{
		if (IntPtr.Zero == hWnd)
		{
			throw new ArgumentException("Invalid window handle specified.");
		}
		int ignore, procId;
		// Get window thread process Id.
		ignore = User32.GetWindowThreadProcessId(hWnd, out procId);
		int threadId = Kernel32.GetCurrentThreadId();
		if (ignore != threadId)
		{
			// attach threads
			User32.AttachThreadInput(ignore, threadId, true);
			// Bring the window to the top.
			User32.BringWindowToTop(hWnd);
			// Show it.
			User32.ShowWindow(hWnd, cmdShow);
			// Detach threads
			User32.AttachThreadInput(ignore, threadId, false);
		}
		else
		{
			User32.BringWindowToTop(hWnd);
			User32.ShowWindow(hWnd, cmdShow);
		}
	}


	#region Static members

	/// <summary>
	/// Gets the culture of the window.
	/// </summary>
	/// <param name="handle">The handle.</param>
	/// <returns></returns>
	public static CultureInfo GetCulture(IntPtr handle)
	{
		var threadId = Shell.GetWindowThreadId(handle);
		return threadId != 0 ? new CultureInfo(((int)User32.GetKeyboardLayout(threadId) & 0xFFFF)) : CultureInfo.InvariantCulture;
	}

	/// <summary>
	/// Sets the culture of the window.
	/// </summary>
	/// <param name="handle">The handle.</param>
	/// <param name="culture">The culture.</param>
	/// <exception cref="ArgumentNullException"></exception>
	public static void SetCulture(IntPtr handle, CultureInfo culture)
	{
		if (null == culture)
		{
			throw new ArgumentNullException("Culture");
		}

		// The culture's LCID is passed as lParam and no charset flags are set in wParam. The request
		// is posted rather than sent, so this returns before the target window acts on it and gives
		// no result.
		var locale = (IntPtr)culture.LCID;
		User32.PostMessage(handle, (uint)WindowMessages.WM_INPUTLANGCHANGEREQUEST, IntPtr.Zero, locale);
	}

	/// <summary>
	/// Enumerates the thread window handles.
	/// </summary>
	/// <param name="threadId">The thread id.</param>
	/// <returns>The windows handles</returns>
	public static System.Collections.Generic.IEnumerable<IntPtr> EnumerateThreadWindowHandles(int threadId)
	{
		var handles = new System.Collections.Generic.List<IntPtr>();
		// The callback returns true so that enumeration continues over every top-level window of
		// the thread. Handles are collected first and wrapped afterwards.
		User32.EnumThreadWindows(threadId, (hWnd, lParam) =>
		{
			handles.Add(hWnd);
			return true;
		}, IntPtr.Zero);
		return handles;
	}

	/// <summary>
	/// Enumerates the thread windows.
	/// </summary>
	/// <param name="threadId">The thread id.</param>
	/// <returns>The window wrappers.</returns>
	public static System.Collections.Generic.IEnumerable<WindowInfo> EnumerateThreadWindows(int threadId)
	{
		// Wrapping is deferred until enumeration. The constructor throws on a zero handle.
		return System.Linq.Enumerable.Select(EnumerateThreadWindowHandles(threadId), x => new WindowInfo(x));
	}

	/// <summary>
	/// 	Waits for the specified window to be created (synchronous).
	/// </summary>
	/// <param name="processId">The process identifier.</param>
	/// <param name="title">The title.</param>
	/// <param name="timeOut">The timeout in milliseconds.</param>
	/// <param name="throwOnErrors">
	/// 	if set to <c>true</c> exceptions will be throwned in case of an error.
	/// </param>
	/// <returns>True if the window exists, false otherwise.</returns>
	public static bool WaitForWindowCreated(int processId, string title, int timeOut, bool throwOnErrors = false)
	{

		var process = Process.GetProcessById(processId);
		return WaitForWindowCreated(process, title, timeOut, throwOnErrors);
	}

	/// <summary>
	/// 	Waits for the specified process's window to be created (synchronous).
	/// </summary>
	/// <param name="windowTitle">Title of the window.</param>
	/// <param name="timeOut">The timeout in milliseconds.</param>
	/// <param name="foundProcesses">Some processes.</param>
	/// <param name="throwOnErrors">
	/// 	if set to <c>true</c> exceptions will be throwned in case of an error.
	/// </param>
	/// <returns>True if the window exists, false otherwise.</returns>
	/// <exception cref="ArgumentNullException"></exception>
	public static bool WaitForWindowCreated(string windowTitle, int timeOut, out System.Collections.Generic.IEnumerable<Process> foundProcesses, bool throwOnErrors = false)
	{
		if (string.IsNullOrWhiteSpace(windowTitle))
		{
			throw new ArgumentNullException(nameof(windowTitle), "Window title may not be null");
		}

		// The wait advances in steps of localClock milliseconds and counts down only the sleep
		// time, not the time spent scanning. For example, with timeOut 250, scans happen at about
		// 0, 100 and 200 ms before the loop gives up. A timeOut of 0 or less returns false without
		// any scan.
		var localClock = 100;
		var timeLeft = TimeSpan.FromMilliseconds(timeOut);
		foundProcesses = new System.Collections.Generic.List<Process>();
		while (timeLeft.TotalMilliseconds > 0)
		{
			try
			{
				// Titles are compared ignoring case, and only against each process's main window
				// title, so secondary windows of a process are never matched. This query is lazy
				// and re-runs on every enumeration of foundProcesses.
				foundProcesses = System.Linq.Enumerable.Where(Process.GetProcesses(), x => string.Compare(x.MainWindowTitle, windowTitle, true) == 0);
				if (System.Linq.Enumerable.Count(foundProcesses) > 0)
				{
					return true;
				}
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

	/// <summary>
	/// 	Waits for the specified window to be created (Asynchronous).
	/// </summary>
	/// <param name="windowTitle">Title of the window.</param>
	/// <param name="timeOut">The timeout in milliseconds, -1 for no timeout.</param>
	/// <param name="ct">The cancellation token.</param>
	/// <param name="throwOnErrors">
	/// 	if set to <c>true</c> exceptions will be throwned in case of an error.
	/// </param>
	/// <returns>
	/// 	True and the processes with the matching title, false and undefined processes if window was not found.
	/// </returns>
	/// <exception cref="ArgumentNullException"></exception>
	public static System.Threading.Tasks.Task<Tuple<bool, System.Collections.Generic.IEnumerable<Process>>> WaitForWindowCreatedAsync(string windowTitle, int timeOut, System.Threading.CancellationToken ct, bool throwOnErrors = false)
	{
		if (string.IsNullOrWhiteSpace(windowTitle))
		{
			throw new ArgumentNullException(nameof(windowTitle), "Window title may not be null");
		}

		// Start the task
		var task = System.Threading.Tasks.Task.Factory.StartNew(() =>
		{
			// set the local clock
			var localClock = 100;
			//set the time left before time out
			var timeLeft = TimeSpan.FromMilliseconds(timeOut);
			// set the boolean to allow forever looping
			var allowForever = timeOut == -1;
			while (true)
			{
				if (!allowForever && !(timeLeft.TotalMilliseconds > 0))
				{
					break;
				}
				// Loop untill the window is found or timeout
				try
				{
					// if cancellation is required, we cancel the task
					if (ct.IsCancellationRequested)
					{
						ct.ThrowIfCancellationRequested();
					}
					// Find the process by window name
					var foundProcesses = System.Linq.Enumerable.Where(Process.GetProcesses(), x => string.Compare(x.MainWindowTitle, windowTitle, true) == 0);
					if (System.Linq.Enumerable.Count(foundProcesses) > 0)
					{
						// The returned sequence is the lazy query, not a snapshot. Enumerating it
						// later scans the processes again and may give a different result.
						return Tuple.Create(true, foundProcesses);
					}

					System.Threading.Thread.Sleep(localClock);

					// No timeout to count down when looping forever
					if (allowForever) continue;

					timeLeft = timeLeft.Subtract(TimeSpan.FromMilliseconds(localClock));
				}
				catch (OperationCanceledException)
				{
					// Throw exception to cancel the task
					throw;
				}
				catch
				{
					// Something went wrong
					if (throwOnErrors) throw;
					break;
				}
			}

			return Tuple.Create(false, (System.Collections.Generic.IEnumerable<Process>)new System.Collections.Generic.List<Process>());
		}, ct);

		return task;
	}
	#endregion

	/// <summary>
	/// 	Returns a <see cref="string"/> that represents this Window.
	/// </summary>
	/// <returns>
	/// 	A <see cref="string"/> that represents this Window.
	/// </returns>
	public override string ToString()
	{
		var str = "Unknown Process";
		try
		{
			// Any failure to resolve the process, for example because it has exited or access is
			// denied, falls back to "Unknown Process" so that ToString never throws from here.
			var process = Process;
			if (process != null)
			{
				str = process.ProcessName;
			}
		}
		catch
		{
			// Do nothing.
		}
		return $"{Title} ({str})";
	}

	private nint hWnd;
	private uint timeOut = 100;
	private string title = String.Empty;

	/// <summary>
	/// This constructor is for derived classes only.
	/// </summary>
	protected WindowInfo()
	{
	}
}
