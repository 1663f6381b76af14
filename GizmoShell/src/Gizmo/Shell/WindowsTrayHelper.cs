/*
 * Creates the shell's tray notification COM object and builds TrayNotifyIconInfo records from raw
 * icon data. Create activates the class as a local server, queries the interface the monitor uses
 * and throws COMException on any failing HRESULT. CreateInfo resolves the icon's window to its
 * thread and process, then reads the process name and image paths, leaving each value null when
 * its lookup fails.
 */
#nullable enable

using Win32API.Modules;
using Win32API.Headers;

using System.Runtime.InteropServices;

namespace Gizmo.Shell;

public static class WindowsTrayHelper
{
	private static readonly Guid CLSID_TrayNotify = new Guid("25DEAD04-1EAC-4911-9E3A-AD0A4AB560FD");
	private static readonly Guid CLSID_IUnknown = new Guid("00000000-0000-0000-C000-000000000046");

	/// <exception cref="COMException"></exception>
	public static ITrayNotifyWin8 Create()
	{
		// Activated out of process asking only for IUnknown; the interface actually returned is
		// obtained by QueryInterface below.
		HRESULT coCreateInstance = Ole32.CoCreateInstance(
			CLSID_TrayNotify,
			null!,
			Win32API.Headers.CLSCTX.CLSCTX_LOCAL_SERVER,
			CLSID_IUnknown,
			out object data);
		Marshal.ThrowExceptionForHR(coCreateInstance);

		try
		{
			nint iUnknownForObject = Marshal.GetIUnknownForObject(data);
			Guid iid = new Guid("D133CE13-3537-48BA-93A7-AFCD5D2053B4");
			Marshal.ThrowExceptionForHR(Marshal.QueryInterface(iUnknownForObject, in iid, out nint ppvObject));
			return (ITrayNotifyWin8)Marshal.GetObjectForIUnknown(ppvObject);
		}
		catch
		{
			throw;
		}
		finally
		{
			Marshal.ReleaseComObject(data);
		}
	}

	/// <summary>
	/// Describes the icon's record together with the process that owns its window. Process values
	/// that cannot be read stay null.
	/// </summary>
	public static TrayNotifyIconInfo CreateInfo(ref TrayNotifyIcon icon)
	{
		int? processId = null;
		int? windowThreadId = null;
		string? processName = null;
		string? processFileName = null;
		string? processNativeFileName = null;

		// A zero window handle skips every process lookup, so all process fields come back null.
		if (icon.hWnd != nint.Zero)
		{
			int threadId = User32.GetWindowThreadProcessId(icon.hWnd, out int pid);
			if (threadId != 0)
				windowThreadId = threadId;

			if (pid != 0)
			{
				processId = pid;

				try
				{
					// GetProcessById throws ArgumentException when no such process runs and
					// InvalidOperationException when it has exited; both leave ProcessName null.
					using var process = System.Diagnostics.Process.GetProcessById(pid);
					processName = process.ProcessName;
				}
				catch (ArgumentException)
				{
				}
				catch (InvalidOperationException)
				{
				}

				// Limited-information access is enough for QueryFullProcessImageName; if opening
				// fails, both paths stay null.
				using var handle = Kernel32.OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
				if (!handle.IsInvalid)
				{
					// Flags 0 gives the Win32 path, PROCESS_NAME_NATIVE the native device path
					// form.
					processFileName = GetImageName(handle, 0);
					processNativeFileName = GetImageName(handle, PROCESS_NAME_NATIVE);
				}
			}
		}

		return new TrayNotifyIconInfo
		{
			Uid = icon.uID,
			Hwnd = icon.hWnd,
			HIcon = icon.hIcon,
			ProcessName = processName,
			ProcessId = processId,
			WindowThreadId = windowThreadId,
			ProcessFileName = processFileName,
			ProcessNativeFileName = processNativeFileName,
			ExecutableName = icon.pszExeName,
			Guid = icon.guidItem,
			ToolTip = icon.pszTip,
			Preference = icon.kPreference
		};
	}

	private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
	private const uint PROCESS_NAME_NATIVE = 0x1;

	private static string? GetImageName(Microsoft.Win32.SafeHandles.SafeProcessHandle handle, uint flags)
	{
		// size carries the buffer capacity in and the written length out; a path that does not fit
		// in 1024 characters makes the call fail and yields null.
		var buffer = new System.Text.StringBuilder(1024);
		int size = buffer.Capacity;
		return Kernel32.QueryFullProcessImageName(handle, flags, buffer, ref size) ? buffer.ToString() : null;
	}
}
