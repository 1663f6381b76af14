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
		// Creates the tray notification object in a separate local server process, asking for
		// IUnknown first.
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
			// Queries for the interface the cast expects; a failing HRESULT throws COMException.
			Marshal.ThrowExceptionForHR(Marshal.QueryInterface(iUnknownForObject, in iid, out nint ppvObject));
			return (ITrayNotifyWin8)Marshal.GetObjectForIUnknown(ppvObject);
		}
		catch
		{
			throw;
		}
		finally
		{
			// The object from creation is released on every path; the returned wrapper holds its
			// own pointer.
			Marshal.ReleaseComObject(data);
		}
	}
}
