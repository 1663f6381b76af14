/*
 * Enumerates a folder with the managed enumerator but yields raw WIN32_FIND_DATA records converted
 * from each entry, for callers that expect the Win32 find structure. Null options fall back to the
 * framework's own defaults.
 */
using System.IO;
using System.IO.Enumeration;
using Win32API.Headers.Winbase.Structures;

namespace BelvaZo.Core
{
    public class Win32FindDataFileSystemEnumerator : FileSystemEnumerator<WIN32_FIND_DATA>
    {
        public Win32FindDataFileSystemEnumerator(string directory) : this(directory, FileSystemEnumerationContext.DEFAULT_ENUMERATION_OPTIONS)
        {
        }

        public Win32FindDataFileSystemEnumerator(string directory, EnumerationOptions options = null) : base(directory, options)
        {
        }


        protected override WIN32_FIND_DATA TransformEntry(ref FileSystemEntry entry)
        {
            return cyFile.ToFindData(ref entry);
        }
    }
}
