#nullable enable

using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Win32API.Headers.Shell32.Enumerations;
using Win32API.Headers.ShellApi.Structures;
using Win32API.Modules;

namespace GizmoShell;

public partial class ShellFileInfo
{
	private static readonly Guid IID_IImageList = new Guid("46EB5926-582E-4017-9FDF-E8998DAA0950");

	private const uint ILD_TRANSPARENT = 0x00000001;

	/// <summary>
	/// Reads name, type name, attributes and system image list index of the item id list.
	/// </summary>
	public void Refresh(nint pidl)
	{
		var info = new SHFILEINFO();

		nint imageList = Shell32.SHGetFileInfo(pidl, 0, ref info, (uint)Marshal.SizeOf(info),
			SHGFI.PIDL | SHGFI.DISPLAYNAME | SHGFI.TYPENAME | SHGFI.ATTRIBUTES | SHGFI.SYSICONINDEX);

		Pidl = pidl;

		// A zero result means the item could not be read; the earlier values stay.
		if (imageList == nint.Zero)
			return;

		ListHandle = imageList;
		DisplayName = info.szDisplayName;
		TypeName = info.szTypeName;
		Attributes = (SFGAO)info.dwAttributes;
		IconIndex = info.iIcon;

		RaiseUpdateEvent();
	}

	/// <summary>
	/// The icon at the index of the system image list of the given size; null when there is none.
	/// </summary>
	private static ImageSource? GetIconInternal(int iconIndex, SHIL size)
	{
		var iid = IID_IImageList;
		if (Shell32.SHGetImageList(size, ref iid, out nint imageList) != 0 || imageList == nint.Zero)
			return null;

		try
		{
			nint hIcon = ComCtl32.ImageList_GetIcon(imageList, iconIndex, ILD_TRANSPARENT);
			if (hIcon == nint.Zero)
				return null;

			try
			{
				var source = Imaging.CreateBitmapSourceFromHIcon(hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
				source.Freeze();
				return source;
			}
			finally
			{
				User32.DestroyIcon(hIcon);
			}
		}
		finally
		{
			Marshal.Release(imageList);
		}
	}
}
