/*
 * Represents one file and opens, creates or deletes it through cyFile using its UNC file name.
 * Attribute and time data come from the cyFileSystemInfo base.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.IO.Enumeration;
using System.Security.AccessControl;
using System.Security.Cryptography;
using Win32API.Headers.Winbase.Structures;

namespace BelvaZo.Core
{
	[Serializable]
	public class cyFileInfo: cyFileSystemInfo, IcyFileInfo
	{
		public cyFileInfo(ref FileSystemEntry entry): base(ref entry)
		{
		}

		protected cyFileInfo()
		{
		}

		public cyFileInfo(string fileName, bool getInfo = true) : base(fileName, getInfo)
		{
		}

		public cyFileInfo(WIN32_FILE_ATTRIBUTE_DATA data, string fileName) : base(data, fileName)
		{
		}

		private string hashString;

		public string Hash
		{
			get
			{
				return hashString;
			}
			set
			{
				hashString = value;
			}
		}

		public Stream Open(FileMode Mode)
		{
			// Defaults to read-write access with no sharing and a 4 KiB buffer.
			return Open(Mode, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.None);
		}

		public Stream Open(FileMode Mode, FileAccess Access)
		{
			return Open(Mode, Access, FileShare.ReadWrite, 4096, FileOptions.None);
		}

		public Stream OpenRead()
		{
			// Reads with sharing open to other readers and writers, a 256 KiB buffer and the
			// sequential-scan hint.
			return Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536 * 4, FileOptions.SequentialScan);
		}

		public override bool Exists
		{
			get
			{
				// Only a _dataInitialised of 0 together with no Directory attribute gives true; -1
				// or any other value gives false.
				if (_dataInitialised == -1)
				{
					return false;
				}

				if (_dataInitialised == 0)
				{
					return (Attributes & FileAttributes.Directory) == 0;
				}

				return false;
			}
		}

		public override void Delete()
		{
			if (IsReadOnly)
			{
				// The read-only bit is cleared and written out first, so the delete that follows
				// is not refused.
				Attributes -= FileAttributes.ReadOnly;
				SetAtributes();
			}

			OnDelete();
		}

		public virtual Stream Create()
		{
			return Create(default_buffer_size);
		}

		public virtual Stream Create(int bufferSize)
		{
			// CreateNew fails when the file already exists, where a truncating mode would
			// overwrite it.
			return cyFile.Open(UNCFileName, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, FileOptions.None, bufferSize);
		}

        public virtual Stream Open(FileMode Mode, FileAccess Access, FileShare Share, int BufferSize, FileOptions Options)
		{
			// cyFile.Open takes the options before the buffer size, so the arguments are reordered
			// here.
			return cyFile.Open(UNCFileName, Mode, Access, Share, Options, BufferSize);
		}

		protected virtual void OnDelete()
		{
			cyFile.Delete(UNCFileName);
		}

		internal static int default_buffer_size = 65536;
	}
}
