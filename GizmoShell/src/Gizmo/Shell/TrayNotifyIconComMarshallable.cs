/*
 * Flat copy of a TrayNotifyIcon whose two strings are held as pointers into unmanaged COM task
 * memory.
 */
#nullable enable

using System.Runtime.InteropServices;

namespace Gizmo.Shell;

public struct TrayNotifyIconComMarshallable
{
	public nint pszExeName;
	public nint pszTip;
	public nint hIcon;
	public nint hWnd;
	public TrayNotifyIconPreference kPreference;
	public uint uID;
	public Guid guidItem;

	public static TrayNotifyIconComMarshallable ToMarshallable(TrayNotifyIcon item)
	{
		// Both strings are allocated with StringToCoTaskMemAuto and not freed here; whoever holds
		// the result must free them with Marshal.FreeCoTaskMem.
		return new TrayNotifyIconComMarshallable
		{
			pszExeName = Marshal.StringToCoTaskMemAuto(item.pszExeName),
			pszTip = Marshal.StringToCoTaskMemAuto(item.pszTip),
			hIcon = item.hIcon,
			hWnd = item.hWnd,
			kPreference = item.kPreference,
			uID = item.uID,
			guidItem = item.guidItem
		};
	}
}
