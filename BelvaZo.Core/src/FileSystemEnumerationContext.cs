/*
 * Walks one folder with the managed enumerator and yields each entry as a directory or file info
 * object, filtered by the optional search pattern. FindFirstInfo builds the enumerator and returns
 * the first entry, and FindNextInfo continues it until it returns null. Close does nothing here:
 * the enumerator is released only by Dispose, so IsOpen stays true until then.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Enumeration;
using System.Threading;

namespace BelvaZo.Core
{
    /// <summary>
    /// Lists the local entries of one folder that match the search pattern (all entries when none
    /// is given) with the managed enumerator. Subfolders are listed as entries and are not entered.
    /// </summary>
    public class FileSystemEnumerationContext : FileSystemEnumerationContextBase
    {
        /// <summary>
        /// Unlike the framework defaults, hidden and system entries are not skipped, and an
        /// inaccessible entry raises an error instead of being passed over.
        /// </summary>
        public static readonly EnumerationOptions DEFAULT_ENUMERATION_OPTIONS = new EnumerationOptions()
        {
            AttributesToSkip = System.IO.FileAttributes.None, IgnoreInaccessible = false
        };

        IEnumerator<IcyFileSystemInfo> _enumerator;

        public FileSystemEnumerationContext(string path, string searchPattern = null) : base(path)
        {

            
            // Replaces the rooted name set by the base constructor with its platform-normalized
            // form; DirectoryName keeps the value the base derived.
            FileName = cyPath.PlatformNormalize(path, true, out _, OsHelper.IsUnderWindows);

            SearchPattern = searchPattern;
        }

        public override bool IsOpen => _enumerator != null;

        public string SearchPattern { get; private set; }

        private IcyFileSystemInfo FindTransform(ref FileSystemEntry entry)
        {
            if ((entry.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
            {
                return new cyDirectoryInfo(ref entry);
            }
            else
            {
                return new cyFileInfo(ref entry);

            }
        }

        public override IcyFileSystemInfo FindNextInfo()
        {
            // Calling this before FindFirstInfo throws; FindNextEntry in the base starts the
            // listing automatically instead.
            if (!IsOpen) throw new ArgumentException();

            if (_enumerator.MoveNext())
                return _enumerator.Current;
            else
                return null;
        }

        public override IcyFileSystemInfo FindFirstInfo()
        {
            if (IsOpen) throw new ArgumentException();

            // A null or empty pattern accepts every entry. Otherwise the name is matched as a
            // simple wildcard expression, ignoring case only when running under Windows.
            _enumerator = Interlocked.Exchange(ref _enumerator, null)
                ?? new DelegateFileSystemEnumeratorEnumerator<IcyFileSystemInfo>(
                    FileName, FindTransform)
                {
                    ShouldIncludePredicate = (ref FileSystemEntry entry) => string.IsNullOrEmpty(SearchPattern)
                        || FileSystemName.MatchesSimpleExpression(SearchPattern, entry.FileName, OsHelper.IsUnderWindows)
                };

            if (_enumerator.MoveNext())
                return _enumerator.Current;

            return null;
        }

        public override void Close()
        {
           
        }

        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                _enumerator?.Dispose();
                _enumerator = null;
            }
        }
    }
}
