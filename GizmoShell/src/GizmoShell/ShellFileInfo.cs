/*
 * Describes a shell item parsed from a path; setters raise PropertyChanged so bound views update,
 * and icons are fetched by the item's image list index at the requested size. Construction and
 * Refresh(string) parse the path into a pidl, which the pidl overload of Refresh turns into the
 * item's properties. Refresh(bool) chooses between re-reading that pidl and parsing the path
 * again.
 */
#nullable enable

using System.Windows.Media;

using Win32API.Headers;
using Win32API.Headers.Shell32.Enumerations;
using Win32API.Modules;

using SharedLib;

using Win32API.Headers.Shlobj.Defenitions;

using HRESULT = Win32API.Headers.HRESULT;

namespace GizmoShell;

/// <summary>
/// Encapsulates a file in the file system.
/// </summary>
public partial class ShellFileInfo : ShellItemBase
{
	private string? typeName;
	private string? fullPath;
	private string? fileName;
	private string? displayName;
	private string? toolTip;

	private int iconIndex;
	private bool isVirtual;
	private nint pidl;
	private nint listHandle;

	public ShellFileInfo(string fileName)
	{
		IsVirtual = false;
		Refresh(fileName);
	}

	#region Properties

	public string? DisplayName
	{
		get => displayName;
		protected set
		{
			displayName = value;
			RaisePropertyChanged();
		}
	}

	public string? FileName
	{
		get
		{
			// When a full path is set, the name is re-derived from it on every read, e.g.
			// C:\Docs\a.txt gives a.txt, overwriting the stored value without PropertyChanged.
			if (fullPath is not null)
				fileName = Path.GetFileName(fullPath);
			return fileName;
		}
		protected set
		{
			fileName = value;
			RaisePropertyChanged();
		}
	}

	public string? TypeName
	{
		get => typeName;
		protected set
		{
			typeName = value;
			RaisePropertyChanged();
		}
	}

	public string? FullPath
	{
		get => fullPath;
		protected set
		{
			fullPath = value;
			RaisePropertyChanged();
		}
	}

	public string? Extenstion
	{
		get
		{
			// Virtual items and any exception give an empty string; a null FullPath gives null.
			if (IsVirtual)
				return string.Empty;

			try
			{
				return Path.GetExtension(this.FullPath);
			}
			catch
			{
				return string.Empty;
			}
		}
	}

	/// <summary>
	/// Each read calls GetIconInternal again with the current IconIndex.
	/// </summary>
	public ImageSource? SmallIcon => GetIconInternal(this.IconIndex, SHIL.SHIL_SMALL);
	public ImageSource? LargeIcon => GetIconInternal(this.IconIndex, SHIL.SHIL_LARGE);
	public ImageSource? ExtraLargeIcon => GetIconInternal(this.IconIndex, SHIL.SHIL_EXTRALARGE);
	public ImageSource? JumboIcon => GetIconInternal(this.IconIndex, SHIL.SHIL_JUMBO);

	public string? ToolTip
	{
		get => toolTip;
		protected set
		{
			toolTip = value;
			RaisePropertyChanged();
		}
	}

	public bool IsVirtual
	{
		get => isVirtual;
		protected set
		{
			isVirtual = value;
			RaisePropertyChanged();
		}
	}

	public nint Pidl
	{
		get => pidl;
		protected set
		{
			pidl = value;
			RaisePropertyChanged();
		}
	}

	public int IconIndex
	{
		get => iconIndex;
		protected set
		{
			iconIndex = value;
			RaisePropertyChanged();
		}
	}

	public nint ListHandle
	{
		get => listHandle;
		protected set
		{
			listHandle = value;
			RaisePropertyChanged();
		}
	}

	public CSIDL VirtualType { get; protected set; }

	public SFGAO Attributes { get; protected set; }

	/// <summary>
	/// Bit test on the attribute flags, e.g. HIDDEN set alongside other flags still yields true.
	/// </summary>
	public bool IsHidden => ((int)this.Attributes & (int)SFGAO.HIDDEN) == (int)SFGAO.HIDDEN;

	#endregion

	#region Public Methods

	public void Refresh(string fileName)
	{
		// The field is set directly, so no PropertyChanged is raised for FullPath here.
		this.fullPath = fileName;

		HRESULT hr = Shell32.SHParseDisplayName(
			fileName,
			nint.Zero,
			out nint ppidl,
			0,
			out uint psfgao);
		// Only on S_OK is the parsed pidl handed to the pidl overload; on failure the other
		// properties keep their previous values.
		if (hr.Equals(HRESULT.S_OK))
		{
			Refresh(ppidl);
		}
	}

	public void Refresh(bool byFileName = false)
	{
		// The default re-reads from the stored pidl; true parses the full path (or FileName) again.
		if (!byFileName)
			Refresh(this.Pidl);
		else
			Refresh(this.FullPath ?? this.FileName!);
	}

	/// <summary>
	/// Gets the image associated with the file.
	/// </summary>
	/// <param name="size">Size of the image.</param>
	/// <returns>The Image associated with the file.</returns>
	public ImageSource? GetIcon(SHIL size = SHIL.SHIL_LARGE)
		=> GetIconInternal(this.IconIndex, size);

	#endregion
}
