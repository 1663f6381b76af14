/*
 * Immutable snapshot of a tray icon built by WindowsTrayHelper.CreateInfo; the nullable process
 * fields stay null when the owning window or process cannot be queried.
 */
using System.Runtime.InteropServices;

namespace Gizmo.Shell;

public class TrayNotifyIconInfo
{
	public uint Uid { get; init; }
	public nint Hwnd { get; init; }
	public nint HIcon { get; init; }
	public string? ProcessName { get; init; }
	public int? ProcessId { get; init; }
	public int? WindowThreadId { get; init; }
	public string? ProcessFileName { get; init; }
	public string? ProcessNativeFileName { get; init; }
	public string ExecutableName { get; init; }
	public Guid Guid { get; init; }
	public string? ToolTip { get; init; }
	public TrayNotifyIconPreference Preference { get; init; }
}
