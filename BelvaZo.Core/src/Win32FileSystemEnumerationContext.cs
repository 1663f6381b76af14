/*
 * Lists directory entries through the Win32 FindFirstFile, FindNextFile and FindClose calls,
 * keeping the search handle between calls. Each WIN32_FIND_DATA becomes a file or directory info
 * object. FindFirstInfo opens the search, FindNextInfo continues it and returns null at the end,
 * and Close or Dispose releases the handle. The virtual find and create steps let a subclass swap
 * the data source while keeping this cursor logic.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Win32API;
using Win32API.Modules;
using Win32API.Headers.Winbase;
using Win32API.Headers.Winbase.Structures;
using IcyFileAttributes = System.IO.FileAttributes;

namespace BelvaZo.Core
{
    public partial class Win32FileSystemEnumerationContext : FileSystemEnumerationContextBase
    {
        private const int ERROR_NO_MORE_FILES = 18;
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        public Win32FileSystemEnumerationContext(string fileName) :
            base(fileName)
        {
            // FileName acts as the search specification; its extended form is what FindFirstFile
            // actually receives.
            SearchPathName = cyPath.GetUNCExtendedPath(fileName);
        }

        public IntPtr SearchHandle { get; protected set; }

        public string SearchPathName { get; protected set; }

        public virtual bool FindFirst(out WIN32_FIND_DATA findData)
        {
            if (IsOpen) throw new InvalidOperationException("Enumeration has already been started");

            SearchHandle = Kernel32.FindFirstFile(SearchPathName, out findData);
            // An invalid handle becomes a Win32Exception built from the thread's last error.
            if (SearchHandle == INVALID_HANDLE_VALUE) throw new Win32Exception();

            return SearchHandle != new IntPtr(-2);
        }

        public virtual bool FindNext(out WIN32_FIND_DATA findData)
        {
            var rslt = Kernel32.FindNextFile(SearchHandle, out findData);
            // The error is read right after the call, so no other API call can overwrite it.
            // Running out of entries returns false instead of throwing.
            var error = Marshal.GetLastWin32Error();
            if (!rslt && error != 0 && error != ERROR_NO_MORE_FILES)
                throw new Win32Exception(error);

            return rslt;
        }

        protected virtual IcyFileSystemInfo CreateFileSystemInfo([In] WIN32_FIND_DATA data)
        {
            // Found names are bare, so they are joined to the folder of the search specification
            // to form full paths.
            var fullFileIame = System.IO.Path.Combine(DirectoryName, data.cFileName);
            return CreateFileSystemInfo(fullFileIame, data);
        }

        protected virtual IcyFileSystemInfo CreateFileSystemInfo(string fullFileName, [In] WIN32_FIND_DATA data)
        {
            if ((data.dwFileAttributes & (uint)IcyFileAttributes.Directory) == (uint)IcyFileAttributes.Directory)
                return new cyDirectoryInfo(data.ToAttributeData(), fullFileName);
            return new cyFileInfo(data.ToAttributeData(), fullFileName);
        }

        public override void Close()
        {
            
            if (IsOpen)
            {
                if (!Kernel32.FindClose(SearchHandle))
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                // The handle is cleared only after FindClose succeeds; a failure throws and leaves
                // it set.
                SearchHandle = IntPtr.Zero;
            }

        }

        public override IcyFileSystemInfo FindFirstInfo()
        {
            if (FindFirst(out var findData))
                return CreateFileSystemInfo(findData);
            return null;
        }

        public override IcyFileSystemInfo FindNextInfo()
        {
            if (FindNext(out var findData))
            {
                return CreateFileSystemInfo(findData);
            }

            return null;
        }

        protected override void OnDispose(bool disposing)
        {
            if (disposing) Close();
        }
    }
}
