/*
 * Wraps file operations for the local file system and, in the overloads that take a dispatcher,
 * for a remote side reached through message commands. Local calls normalize the path first. On
 * Windows they then call Kernel32 and turn a false result into Win32Exception; on other platforms
 * they fall back to the System.IO equivalents. Remote calls create a synchronous operation, start
 * it, block until it completes and read any result from the first element of its object-array
 * data. Helpers convert between DateTime and FILE_TIME halves, join 64-bit sizes, and compare or
 * sync two entries according to a FileInfoLevel flag set.
 */
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Enumeration;
using System.Linq.Expressions;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using SharedLib;
using SharedLib.Commands;
using Win32API.Modules;
using SharedLib.Dispatcher;
using FileAccess = System.IO.FileAccess;
using Win32API.Headers;
using Win32API.Headers.Winbase.Structures;
using Win32API.Headers.Winbase.Defenitions;

namespace BelvaZo.Core
{
	public static class cyFile
	{
		/// <summary>
		/// A raw access right carried in the FileAccess type. OpenHandle casts access straight into
		/// the CreateFile access mask on Windows, so the right can be passed through it.
		/// </summary>
		private const FileAccess FILE_WRITE_ATTRIBUTES = (FileAccess)0x00000100;

		/// <summary>
		/// Carried as FileOptions so OpenHandle passes it to CreateFile, which lets a handle be
		/// opened on a directory as well as on a file.
		/// </summary>
		private const FileOptions FILE_FLAG_BACKUP_SEMANTICS = (FileOptions)0x02000000;

		private const uint FSCTL_SET_SPARSE = 0x000900C4;

		public static FileStream Open(string fileName, FileMode mode, FileAccess access, FileShare share, FileOptions options, int bufferSize)
		{
			SafeFileHandle handle = OpenHandle(fileName, mode, access, share, options, bufferSize);
			// Any write flag maps to ReadWrite and everything else maps to Read, e.g. Write alone
			// still gives a ReadWrite stream.
			var rights = (access & FileAccess.Write) == FileAccess.Write ? FileAccess.ReadWrite : FileAccess.Read;
			// The stream's async mode follows the Asynchronous option, so it matches how the
			// handle was opened.
			return new FileStream(handle, rights, bufferSize, options.HasFlag(FileOptions.Asynchronous));
		}

		/// <summary>
		/// Only the blocking open runs on the thread pool. The token can stop the task before it
		/// starts, but it cannot interrupt an open that is already in progress.
		/// </summary>
		public static async Task<FileStream> OpenAsync(string fileName, FileMode mode, FileAccess access, FileShare share, FileOptions options, int bufferSize, CancellationToken token = default)
		{
			return await Task.Run(() => Open(fileName, mode, access, share, options, bufferSize), token)
				.ConfigureAwait(false);
		}

		public static SafeFileHandle OpenHandle(string fileName, FileMode mode, FileAccess access, FileShare share, FileOptions options, int preAllocationSize)
		{
			fileName = cyPath.PlatformNormalize(fileName);
			if (!OsHelper.IsUnderWindows)
			{
				// Preallocation survives only when access is exactly Write and mode is CreateNew;
				// e.g. ReadWrite with CreateNew and 4096 gives 0.
				preAllocationSize = access == FileAccess.Write ? preAllocationSize : 0;
				preAllocationSize = mode == FileMode.CreateNew ? preAllocationSize : 0;
				// Read is always requested and Write is added when asked for, so a Write-only
				// request opens the file read-write.
				var rights = FileAccess.Read;
				if (access.HasFlag(FileAccess.Write))
				{
					rights |= FileAccess.Write;
				}
				return File.OpenHandle(fileName, mode, rights, share, options, preAllocationSize);
			}
			SafeFileHandle handle = Kernel32.CreateFile(fileName, (uint)access, share, (SECURITY_ATTRIBUTES)null, mode, (int)options, IntPtr.Zero);
			if (handle.IsInvalid)
			{
				// The error code is read right after the failing call, before other interop can
				// overwrite it.
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}
			return handle;
		}

		public static void SetFileTime(string fileName, DateTime lpCreationTime, DateTime lpLastAccessTime, DateTime lpLastWriteTime)
		{
			fileName = cyPath.PlatformNormalize(fileName);
			if (OsHelper.IsUnderWindows)
			{
				// Only write-attribute access is requested, with backup semantics so that
				// directories can be opened too. Read/write sharing lets the call succeed while
				// others hold the file open.
				using (SafeFileHandle handle = OpenHandle(fileName, FileMode.Open, FILE_WRITE_ATTRIBUTES, FileShare.ReadWrite, FILE_FLAG_BACKUP_SEMANTICS, 0))
				{
					SetFileTime(handle, lpCreationTime, lpLastAccessTime, lpLastWriteTime);
				}
			}
			else
			{
				// The DateTime values are applied as UTC, and their Kind is not checked.
				File.SetCreationTimeUtc(fileName, lpCreationTime);
				File.SetLastAccessTimeUtc(fileName, lpLastAccessTime);
				File.SetLastWriteTimeUtc(fileName, lpLastWriteTime);
			}
		}

		public static unsafe void SetFileTime(SafeFileHandle handle, DateTime lpCreationTime, DateTime lpLastAccessTime, DateTime lpLastWriteTime)
		{
			FILE_TIME lpFileCreate = DateTimeToFileTime(lpCreationTime);
			FILE_TIME lpFileAccess = DateTimeToFileTime(lpLastAccessTime);
			FILE_TIME lpFileWrite = DateTimeToFileTime(lpLastWriteTime);
			if (!Kernel32.SetFileTime(handle, &lpFileCreate, &lpFileAccess, &lpFileWrite))
			{
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}
		}

		public static void SetFileAttributes(string fileName, System.IO.FileAttributes fileAttributes)
		{
			fileName = cyPath.PlatformNormalize(fileName);
			if (OsHelper.IsUnderWindows)
			{
				if (!Kernel32.SetFileAttributes(fileName, (int)fileAttributes))
				{
					throw new Win32Exception();
				}

				// The sparse flag is applied through a separate control call after the plain
				// attributes are set.
				if (fileAttributes.HasFlag(System.IO.FileAttributes.SparseFile))
				{
					SetSparse(fileName);
				}
			}
			else
			{
				File.SetAttributes(fileName, fileAttributes);
			}
		}

		public static void SetSparse(string fileName)
		{
			if (!OsHelper.IsUnderWindows)
			{
				throw new NotSupportedException();
			}

			// This handle uses the extended UNC form of the path, while the other local methods
			// use PlatformNormalize.
			fileName = cyPath.GetUNCExtendedPath(fileName);
			using (SafeFileHandle h = OpenHandle(fileName, FileMode.Open, FILE_WRITE_ATTRIBUTES, FileShare.ReadWrite,
				FILE_FLAG_BACKUP_SEMANTICS, 0))
			{
				NativeOverlapped nativeOverlapped = new NativeOverlapped();

				// No input or output buffer is passed; the control code alone marks the file
				// sparse.
				if (!Kernel32.DeviceIoControl(h.DangerousGetHandle(), FSCTL_SET_SPARSE, IntPtr.Zero, 0, IntPtr.Zero,
					0, out int _, ref nativeOverlapped))
				{
					throw new Win32Exception();
				}
			}
		}

		public static DateTime FileTimeToDateTime(uint HighTime, uint LowTime)
		{
			// The high half is shifted left 32 bits and OR'd with the low half, giving 100 ns
			// ticks since 1601 UTC; e.g. high 1 and low 5 give 4294967301.
			var fileTime = Convert.ToInt64(HighTime) << 32 | Convert.ToInt64(LowTime);
			return DateTime.FromFileTimeUtc(fileTime);
		}

		public static FILE_TIME DateTimeToFileTime(DateTime dateTime)
		{
			// DateTime's default lies before 1601, where ToFileTimeUtc throws
			// ArgumentOutOfRangeException, so it maps to an empty FILE_TIME instead.
			if (dateTime == default)
			{
				return new FILE_TIME();
			}
			return new FILE_TIME(dateTime.ToFileTimeUtc());
		}

		public static long GetFileSize(ref uint iFileSizeHigh, ref uint iFileSizeLow)
		{
			if (iFileSizeLow == 0 && iFileSizeHigh == 0)
			{
				return 0L;
			}

			// Masking keeps the low half unsigned; e.g. high 1 and low 5 give 4294967301 bytes.
			return (((long)iFileSizeHigh) << 32) | (iFileSizeLow & 0xFFFFFFFFL);
		}

		public static void CopyAttributes(IcyFileSystemInfo source, IcyFileSystemInfo destination)
		{
			if (source == null)
			{
				throw new ArgumentNullException("source");
			}

			if (destination == null)
			{
				throw new ArgumentNullException("destination");
			}

			destination.Attributes = source.Attributes;
			destination.LastAccessTime = source.LastAccessTime;
			destination.LastWriteTime = source.LastWriteTime;
			destination.CreationTime = source.CreationTime;
			// SetFileInfo runs only after all four values are assigned on the destination.
			destination.SetFileInfo();
		}

		public static void Delete(string fileName)
		{
			fileName = cyPath.PlatformNormalize(fileName);
			File.Delete(fileName);
		}

		public static FileInfoLevel Compare(IcyFileSystemInfo sourceEntry, IcyFileSystemInfo destinationEntry, FileInfoLevel comparsionLevel)
		{
			if (sourceEntry == null)
			{
				throw new ArgumentNullException("sourceEntry");
			}

			if (destinationEntry == null)
			{
				throw new ArgumentNullException("destinationEntry");
			}

			// Bits are toggled with XOR starting from zero, and each flag is touched at most once,
			// so each toggle works as setting that flag.
			FileInfoLevel result = 0;
			if (!destinationEntry.Exists)
			{
				// A missing destination reports only DifferentDateOrTime, whatever comparsionLevel
				// asks for.
				result ^= FileInfoLevel.DifferentDateOrTime;
			}
			else
			{
				// Size and the write and access times are checked only when the source is not a
				// directory, while creation time and attributes are compared for directories too.
				// E.g. FileSize|DifferentAttributes, with lengths 10 and 12 and equal attributes,
				// gives FileSize.
				if (comparsionLevel.HasFlag(FileInfoLevel.FileSize) && !sourceEntry.IsDirectory && destinationEntry.Length != sourceEntry.Length)
				{
					result ^= FileInfoLevel.FileSize;
				}

				if (comparsionLevel.HasFlag(FileInfoLevel.DifferentModificationTime) && !sourceEntry.IsDirectory
					&& destinationEntry.LastWriteTime != sourceEntry.LastWriteTime)
				{
					result ^= FileInfoLevel.DifferentModificationTime;
				}

				if (comparsionLevel.HasFlag(FileInfoLevel.DifferentAccessTime) && !sourceEntry.IsDirectory
					&& destinationEntry.LastAccessTime != sourceEntry.LastAccessTime)
				{
					result ^= FileInfoLevel.DifferentAccessTime;
				}

				if (comparsionLevel.HasFlag(FileInfoLevel.DifferentCreationTime) && destinationEntry.CreationTime != sourceEntry.CreationTime)
				{
					result ^= FileInfoLevel.DifferentCreationTime;
				}

				if (comparsionLevel.HasFlag(FileInfoLevel.DifferentAttributes) && destinationEntry.Attributes != sourceEntry.Attributes)
				{
					result ^= FileInfoLevel.DifferentAttributes;
				}
			}

			return result;
		}

		public static void SyncFile(IcyFileInfo sourceFile, IcyFileInfo destinationFile, FileInfoLevel syncMode)
		{
			Stream fs = null;
			Stream fd = null;

			try
			{
				// The source opens read-only and shared for reading; the destination is opened, or
				// created if missing, with read-write access.
				fs = sourceFile.Open(FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 512, FileOptions.SequentialScan);
				fd = destinationFile.Open(FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite, 1024 * 512, FileOptions.None);

				long fileSize = sourceFile.Length;

				// Setting the length first sizes the destination to the source and cuts off
				// leftover bytes when the destination was longer.
				fd.SetLength(fileSize);
				long totalSize = 0;
				byte[] buffer = new byte[1024 * 512];
				// Copies in 512 KiB chunks until Read returns 0.
				int bytesRead = fs.Read(buffer, 0, buffer.Length);
				
				while (bytesRead > 0)
				{
					totalSize += bytesRead;

					fd.Write(buffer, 0, bytesRead);
					bytesRead = fs.Read(buffer, 0, buffer.Length);
				}

				// The streams are closed before the times are set, so a flush on close cannot
				// change the last-write time afterwards.
				fs?.Close();
				fd?.Close();

				// Each time, and then the attributes, is copied only when its bit is set in
				// syncMode.
				if (((int)syncMode & (int)FileInfoLevel.DifferentModificationTime) == (int)FileInfoLevel.DifferentModificationTime)
				{
					destinationFile.LastWriteTime = sourceFile.LastWriteTime;
				}

				if (((int)syncMode & (int)FileInfoLevel.DifferentAccessTime) == (int)FileInfoLevel.DifferentAccessTime)
				{
					destinationFile.LastAccessTime = sourceFile.LastAccessTime;
				}

				if (((int)syncMode & (int)FileInfoLevel.DifferentCreationTime) == (int)FileInfoLevel.DifferentCreationTime)
				{
					destinationFile.CreationTime = sourceFile.CreationTime;
				}

				if (((int)syncMode & (int)FileInfoLevel.DifferentAttributes) == (int)FileInfoLevel.DifferentAttributes)
				{
					destinationFile.Attributes = sourceFile.Attributes;
				}

				if (syncMode.HasFlag(FileInfoLevel.ContentsEqual))
				{
					throw new NotImplementedException();
				}

				destinationFile.SetFileInfo();
			}
			catch
			{
				throw;
			}
			finally
			{
				// Closes the streams on an exception path; closing a stream that is already closed
				// has no effect.
				fs?.Close();
				fd?.Close();
			}
		}

		public static bool TryGetAttributeData(string fileName, out WIN32_FILE_ATTRIBUTE_DATA foundData, bool throwOnError)
		{
			fileName = cyPath.PlatformNormalize(fileName);
			if (OsHelper.IsUnderWindows)
			{
				// On Windows a failed call returns false, unless throwOnError turns it into
				// Win32Exception.
				bool b = Kernel32.GetFileAttributesEx(fileName, GET_FILEEX_INFO_LEVELS.GetFileExInfoStandard, out foundData);
				if (!b & throwOnError)
				{
					throw new Win32Exception();
				}

				return b;
			}


			foundData = default;
			try
			{
				FileInfo info = new FileInfo(fileName);
				// FileInfo reports attributes of -1 for a path that does not exist, which becomes
				// false here instead of an exception.
				if (info.Attributes == (System.IO.FileAttributes)(-1))
				{
					return false;
				}
				FILE_TIME creationTIme = DateTimeToFileTime(info.CreationTimeUtc);
				FILE_TIME lastAccessTime = DateTimeToFileTime(info.LastAccessTimeUtc);
				FILE_TIME lastWriteTime = DateTimeToFileTime(info.LastWriteTimeUtc);

				// FileInfo.Length throws for a directory, so directories report size 0; files
				// split their length into high and low halves.
				LongUintUnion size = info.Attributes.HasFlag(System.IO.FileAttributes.Directory)
				? new LongUintUnion() : new LongUintUnion { Number = info.Length };
				foundData.fileAttributes = (uint)info.Attributes;
				foundData.ftCreationTimeHigh = creationTIme.ftTimeHigh;
				foundData.ftCreationTimeLow = creationTIme.ftTimeLow;
				foundData.ftLastAccessTimeHigh = lastAccessTime.ftTimeHigh;
				foundData.ftLastAccessTimeLow = lastAccessTime.ftTimeLow;
				foundData.ftLastWriteTimeHigh = lastWriteTime.ftTimeHigh;
				foundData.ftLastWriteTimeLow = lastWriteTime.ftTimeLow;
				foundData.fileSizeHigh = size.High;
				foundData.fileSizeLow = size.Low;

				return true;
			}
			catch
			{
				// Any exception from FileInfo is either rethrown or turned into false, depending
				// on throwOnError.
				if (throwOnError)
				{
					throw;
				}
				else
				{
					return false;
				}
			}
		}

		/// <summary>
		/// By default an existing destination is replaced.
		/// </summary>
		public static void MoveFile(string sourceFileName, string destinationFileName) => MoveFile(sourceFileName, destinationFileName, MOVE_FILE_FLAGS.MOVEFILE_REPLACE_EXISTING);

		public static void MoveFile(string sourceFileName, string destinationFileName, MOVE_FILE_FLAGS flags)
		{
			if (string.IsNullOrWhiteSpace(sourceFileName))
			{
				throw new ArgumentNullException("sourceFileName");
			}

			if (string.IsNullOrWhiteSpace(destinationFileName))
			{
				throw new ArgumentNullException("destinationFileName");
			}

			sourceFileName = cyPath.PlatformNormalize(sourceFileName);
			destinationFileName = cyPath.PlatformNormalize(destinationFileName);
			if (OsHelper.IsUnderWindows)
			{
				if (!Kernel32.MoveFileEx(sourceFileName, destinationFileName, flags))
				{
					throw new Win32Exception();
				}
			}
			else
			{
				// Overwrite happens only when flags equal MOVEFILE_REPLACE_EXISTING exactly. Any
				// other value, including that flag combined with others, moves without
				// overwriting.
				File.Move(sourceFileName, destinationFileName, flags == MOVE_FILE_FLAGS.MOVEFILE_REPLACE_EXISTING);
			}
		}

		public static bool Exists(string fullPath)
		{
			fullPath = cyPath.PlatformNormalize(fullPath);
			return File.Exists(fullPath);
		}

		public static int Open(string fileName, FileMode Mode, FileAccess Access, FileShare Share, int BufferSize, FileOptions Options, IMessageDispatcher dispatcher)
		{
			ISyncOperation op = dispatcher.CreateSyncOperation(CommandType.Remote, FileOperations.OpenFile, fileName, Mode, Access, Share, BufferSize, Options);
			op.StartEx();
			op.WaitCompleteEx();
			// An empty result array yields handle 0.
			if (((object[])op.Data).Length == 0)
			{
				return 0;
			}
			return (int)((object[])op.Data)[0];
		}

		public static Task<int> OpenAsync(string fileName, FileMode Mode, FileAccess Access, FileShare Share, int BufferSize, FileOptions Options, IMessageDispatcher dispatcher,
			CancellationToken token)
		{
			// The token only stops the task before it starts; the blocking remote call inside it
			// takes no token.
			return Task.Run(() => Open(fileName, Mode, Access, Share, BufferSize, Options, dispatcher), token);
		}

		public static void Close(int handle, IMessageDispatcher dispatcher)
		{
			ISyncOperation op = dispatcher.CreateSyncOperation(CommandType.Remote, FileOperations.CloseFile, handle);
			op.StartEx();
			op.WaitCompleteEx();
		}

		public static void SetFileTime(string fileName, DateTime lpCreationTime, DateTime lpLastAccessTime, DateTime lpLastWriteTime, IMessageDispatcher dispatcher)
		{
			ISyncOperation op = dispatcher.CreateSyncOperation(CommandType.Remote, FileOperations.SetFileTime, fileName, lpCreationTime, lpLastAccessTime, lpLastWriteTime);
			op.StartEx();
			op.WaitCompleteEx();
		}

		public static void SetFileAttributes(string fileName, System.IO.FileAttributes fileAttributes, IMessageDispatcher dispatcher)
		{
			ISyncOperation op = dispatcher.CreateSyncOperation(CommandType.Remote, FileOperations.SetFileAttributes, fileName, fileAttributes);
			op.StartEx();
			op.WaitCompleteEx();
		}

		public static void Delete(string fileName, IMessageDispatcher dispatcher)
		{
			ISyncOperation op = dispatcher.CreateSyncOperation(CommandType.Remote, FileOperations.DeleteFile, fileName);
			op.StartEx();
			op.WaitCompleteEx();
		}

		public static Task DeleteAsync(string fileName, IMessageDispatcher dispatcher)
		{
			// Runs the blocking remote delete as a task, with no cancellation.
			return Task.Factory.StartNew(() => Delete(fileName, dispatcher));
		}

		public static void MoveFile(string sourceFileName, string destinationFileName, IMessageDispatcher dispatcher)
		{
			ISyncOperation op = dispatcher.CreateSyncOperation(CommandType.Remote, FileOperations.MoveFile, sourceFileName, destinationFileName);
			op.StartEx();
			op.WaitCompleteEx();
		}

		public static bool Exists(string fullPath, IMessageDispatcher dispatcher)
		{
			ISyncOperation op = dispatcher.CreateSyncOperation(CommandType.Remote, FileOperations.Exists, fullPath);
			op.StartEx();
			op.WaitCompleteEx();
			// The first result element is cast to bool, so an empty or non-bool result throws.
			return (bool)((object[])op.Data)[0];
		}

		public static Task<bool> ExistsAsync(string fullPath, IMessageDispatcher dispatcher)
		{
			return Task.Run(() => Exists(fullPath, dispatcher));
		}

		public static WIN32_FILE_ATTRIBUTE_DATA GetRemoteFileAttributes(string filename, IMessageDispatcher dispatcher)
		{
			ISyncOperation op = dispatcher.CreateSyncOperation(CommandType.Remote, FileOperations.GetFileAttributesEx, filename);
			op.StartEx();
			op.WaitCompleteEx();
			return (WIN32_FILE_ATTRIBUTE_DATA)((object[])op.Data)[0];
		}

		public static WIN32_FIND_DATA ToFindData(ref FileSystemEntry entry)
		{
			WIN32_FIND_DATA result = new WIN32_FIND_DATA();
			// Each entry time is converted to a Windows file time and split into high and low
			// halves for the find-data fields.
			FILE_TIME lpCreationTime = new FILE_TIME(entry.CreationTimeUtc.ToFileTime());
			FILE_TIME lpLastAccessTime = new FILE_TIME(entry.LastAccessTimeUtc.ToFileTime());
			FILE_TIME lpLastWriteTime = new FILE_TIME(entry.LastWriteTimeUtc.ToFileTime());
			LongUintUnion size = new LongUintUnion { Number = entry.Length };
			result.dwFileAttributes = (uint)entry.Attributes;
			result.ftCreationTime_dwHighDateTime = lpCreationTime.ftTimeHigh;
			result.ftCreationTime_dwLowDateTime = lpCreationTime.ftTimeLow;
			result.ftLastAccessTime_dwHighDateTime = lpLastAccessTime.ftTimeHigh;
			result.ftLastAccessTime_dwLowDateTime = lpLastAccessTime.ftTimeLow;
			result.ftLastWriteTime_dwHighDateTime = lpLastWriteTime.ftTimeHigh;
			result.ftLastWriteTime_dwLowDateTime = lpLastWriteTime.ftTimeLow;
			result.nFileSizeHigh = size.High;
			result.nFileSizeLow = size.Low;
			// Only the entry's file name is copied, not its full path.
			result.cFileName = entry.FileName.ToString();

			return result;
		}
	}
}
