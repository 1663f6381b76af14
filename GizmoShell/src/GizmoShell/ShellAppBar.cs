/*
 * Wraps an _APPBARDATAV2 record, exposing its edge and window handle.
 */
#nullable enable

using Win32API.Headers;
using Win32API.Headers.ShellApi.Structures;

namespace GizmoShell;

public class ShellAppBar
{
	private _APPBARDATAV2 data;

	public ShellAppBar(_APPBARDATAV2 data)
	{
		Data = data;
	}

	public _APPBARDATAV2 Data
	{
		get => data;
		protected set => data = value;
	}

	public bool IsAutoHide { get; protected set; }
	/// <summary>
	/// Edge writes into the stored copy; since the record is a struct, a value read from Data
	/// earlier does not change.
	/// </summary>
	public Win32API.Headers.Shell32.Enumerations.ABE Edge { get => data.uEdge;
		set => data.uEdge = value; }
	public nint Hwnd => data.hWnd;
}
