/*
 * Common base for folder listings: it fixes the rooted target path at construction and offers a
 * start-or-continue cursor, plus thread-pool wrappers around the synchronous find and close calls.
 * Derived classes supply the open state and the first, next and close steps.
 */
using System;
using System.Threading.Tasks;
using CoreLib;

namespace BelvaZo.Core
{
    public abstract class FileSystemEnumerationContextBase : IEnumerationContext, IDisposable
    {
        protected FileSystemEnumerationContextBase(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName)) throw new ArgumentNullException(nameof(fileName));
            // A relative name is resolved against the process's current directory once, here, so
            // later changes to that directory do not affect this context.
            if (!System.IO.Path.IsPathRooted(fileName)) fileName = System.IO.Path.Combine(Environment.CurrentDirectory, fileName);
            FileName = fileName;
            DirectoryName = System.IO.Path.GetDirectoryName(fileName);
        }


        public string FileName { get; protected set; }

        public string DirectoryName { get; protected set; }

        public abstract bool IsOpen { get; }

        public async Task<IcyFileSystemInfo> FindFirstInfoAsync()
        {
            return await Task.Run(() => FindFirstInfo()).ConfigureAwait(false);
        }

        public async Task<IcyFileSystemInfo> FindNextInfoAsync()
        {
            return await Task.Run(() => FindNextInfo()).ConfigureAwait(false);
        }

        public IcyFileSystemInfo FindNextEntry()
        {
            // Lets a caller loop on one method: the first call starts the listing, later calls
            // continue it, and null marks the end.
            return !IsOpen ? FindFirstInfo() : FindNextInfo();
        }

        public async Task<IcyFileSystemInfo> FindNextEntryAsync()
        {
            return await Task.Run(() => FindNextEntry()).ConfigureAwait(false);
        }

        public abstract IcyFileSystemInfo FindFirstInfo();

        public abstract IcyFileSystemInfo FindNextInfo();
        public async Task CloseAsync()
        {
            await Task.Run(() => Close()).ConfigureAwait(false);
        }

        protected abstract void OnDispose(bool disposing);
        public abstract void Close();

        public void Dispose()
        {
            OnDispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
