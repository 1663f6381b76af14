/*
 * Captures a snapshot of one volume's type, format, label, sizes and cluster size when it is
 * constructed. A UNC path on Windows has no drive root for DriveInfo, so it is measured directly
 * with the Win32 disk-space calls. Every other path goes through ParseDriveInfo, after being
 * reduced to its root on Windows. Values are not refreshed later; subclasses can change them only
 * through the protected setters or fields.
 */
using System.IO;
using System;
using System.ComponentModel;
using System.Diagnostics;
using Win32API.Modules;

namespace BelvaZo.Core
{
	[Serializable]
	public class cyDriveInfo : SharedLib.PropertyChangedNotificator, IcyDriveInfo
	{
		public cyDriveInfo(string path)
		{
			if (string.IsNullOrWhiteSpace(path))
			{
				throw new ArgumentNullException("path");
			}

			// Expansion runs before the UNC test, so a path such as "%SHARE%\dir" is classified by
			// what it expands to.
			path = Environment.ExpandEnvironmentVariables(path);
			if (OsHelper.IsUnderWindows && cyPath.IsUncPath(path))
			{
				DriveType = DriveType.Network;
				IsReady = true;
				Name = path;
				DriveFormat = "SMB";
				// The out arguments write straight into the backing fields, which fills
				// AvailableFreeSpace, TotalSize and TotalFreeSpace without going through the
				// setters.
				if (!Kernel32.GetDiskFreeSpaceEx(path, out availableFreeSpace, out totalSize, out totalFreeSpace))
				{
					throw new Win32Exception();
				}

				uint lpSectorsPerCluster, lpBytesPerSector, lpNumberOfFreeClusters, lpTotalNumberOfClusters;
				if (!Kernel32.GetDiskFreeSpace(path, out lpSectorsPerCluster, out lpBytesPerSector, out lpNumberOfFreeClusters,
					out lpTotalNumberOfClusters))
				{
					throw new Win32Exception();
				}

				// Cluster size is bytes per sector times sectors per cluster, e.g. 512 * 8 = 4096.
				ClusterSize = lpBytesPerSector * lpSectorsPerCluster;
			}
			else
			{
				if (OsHelper.IsUnderWindows)
				{
					// On Windows "C:\Users\me" becomes "C:\" here; on other platforms the path
					// reaches DriveInfo unchanged.
					path = Path.GetPathRoot(path);
				}

				ParseDriveInfo(new System.IO.DriveInfo(path));
			}
		}

		public cyDriveInfo(DriveInfo driveInfo)
		{
			if (driveInfo == null)
			{
				throw new ArgumentNullException("driveInfo");
			}

			ParseDriveInfo(driveInfo);
		}

		protected uint clusterSize;

		public string Name
		{
			get
			{
				return name;
			}
			protected set
			{
				name = value;
			}
		}

		public ulong AvailableFreeSpace
		{
			get
			{
				return availableFreeSpace;
			}
			protected set
			{
				availableFreeSpace = value;
			}
		}

		public ulong TotalFreeSpace
		{
			get
			{
				return totalFreeSpace;
			}
			protected set
			{
				totalFreeSpace = value;
			}
		}

		public DriveType DriveType
		{
			get
			{
				return driveType;
			}
			protected set
			{
				driveType = value;
			}
		}

		public ulong TotalSize
		{
			get
			{
				return totalSize;
			}
			protected set
			{
				totalSize = value;
			}
		}

		public string VolumeLabel
		{
			get
			{
				return volumeLabel;
			}
			protected set
			{
				volumeLabel = value;
			}
		}

		public string DriveFormat
		{
			get
			{
				return format;
			}
			protected set
			{
				format = value;
			}
		}

		public uint ClusterSize
		{
			get
			{
				return clusterSize;
			}
			protected set
			{
				clusterSize = value;
			}
		}

		public bool IsReady
		{
			get
			{
				return isReady;
			}
			protected set
			{
				isReady = value;
				// Only IsReady raises a change notification; the other setters assign silently.
				RaisePropertyChanged("IsReady");
			}
		}

		[DebuggerHidden]
		public virtual IcyDirectoryInfo RootDirectory
		{
			[DebuggerHidden]
			get
			{
				return new cyDirectoryInfo(Name, true);
			}
		}

		private void ParseDriveInfo(System.IO.DriveInfo info)
		{
			DriveType = info.DriveType;
			// DriveInfo throws IOException for size, format and label on a drive that is not
			// ready, so these are read only when it is ready. A drive that is not ready keeps zero
			// sizes and null strings.
			if (info.IsReady)
			{
				DriveFormat = info.DriveFormat;
				TotalFreeSpace = (ulong)info.TotalFreeSpace;
				AvailableFreeSpace = (ulong)info.AvailableFreeSpace;
				VolumeLabel = info.VolumeLabel;
				TotalSize = (ulong)info.TotalSize;
				uint lpSectorsPerCluster, lpBytesPerSector, lpNumberOfFreeClusters, lpTotalNumberOfClusters;
				// ClusterSize stays 0 on other platforms or when the call fails, and no exception
				// is thrown here, unlike the UNC branch.
				if (OsHelper.IsUnderWindows && Kernel32.GetDiskFreeSpace(info.Name, out lpSectorsPerCluster, out lpBytesPerSector, out lpNumberOfFreeClusters,
					out lpTotalNumberOfClusters))
				{
					ClusterSize = lpBytesPerSector * lpSectorsPerCluster;
				}
			}

			// Assigning the fields directly means the IsReady notification is not raised during
			// construction.
			name = info.Name;
			isReady = info.IsReady;
		}

		protected ulong availableFreeSpace;

		protected ulong totalFreeSpace;

		protected ulong totalSize;

		protected string format;

		protected string name;

		protected string volumeLabel;

		protected DriveType driveType;

		protected bool isReady;
	}
}
