using System.IO;
using System.IO.Enumeration;
using Win32API.Headers.Winbase.Structures;

namespace BelvaZo.Core
{
    [Serializable]
    public class cyDirectoryInfo : cyFileSystemInfo, IcyDirectoryInfo
    {
        protected cyDirectoryInfo()
        {
        }

        public cyDirectoryInfo(ref FileSystemEntry entry) : base(ref entry)
        {
        }

        public cyDirectoryInfo(string path, bool getInfo = true) : base(path, getInfo)
        {
        }

        public cyDirectoryInfo(WIN32_FILE_ATTRIBUTE_DATA data, string path) : base(data, path)
        {
        }

        /// <summary>
        /// Exists needs loaded data with the directory flag, so an instance built with getInfo
        /// false reports false until GetFileInfo runs.
        /// </summary>
        public override bool Exists => IsDirectory;

        public bool IsRoot
        {
            get
            {
                var path = cyPath.PlatformNormalize(FullName);
                var root = Path.GetPathRoot(path);
                // A path without a root is never a root; otherwise case and a trailing separator
                // are ignored when comparing with the root.
                return !string.IsNullOrEmpty(root) && string.Equals(Path.TrimEndingDirectorySeparator(path), Path.TrimEndingDirectorySeparator(root),
                    StringComparison.OrdinalIgnoreCase);
            }
        }

        public bool IsEmpty
        {
            get
            {
                // The context is disposed after at most one real entry is read.
                using (var context = GetEnumerationContext())
                {
                    return NextEntry(context) == null;
                }
            }
        }

        public long TotalSize
        {
            get
            {
                long size = 0;
                using (var context = GetEnumerationContext())
                {
                    for (var item = NextEntry(context); item != null; item = NextEntry(context))
                    {
                        // Entries that are IcyDirectoryInfo are summed recursively through their
                        // own contexts instead of adding their Length.
                        size += item is IcyDirectoryInfo directory ? directory.TotalSize : item.Length;
                    }
                }
                return size;
            }
        }

        public virtual void Create()
        {
            Directory.CreateDirectory(cyPath.PlatformNormalize(FullName));
            // Reloads the cached data so Exists and the attributes match the new directory.
            GetFileInfo();
        }

        public override void Delete()
        {
            cyDirectory.RemoveDirectory(FullName, false, 1, null);
        }

        public virtual string GetChildPath(string relativePath) => cyPath.PlatformNormalize(cyPath.CombineWindows(FullName, relativePath));

        public virtual IcyFileInfo GetChildFileInfo(string relativePath, bool getInfo = true) => new cyFileInfo(GetChildPath(relativePath), getInfo);

        public virtual IcyDirectoryInfo GetChildDirectoryInfo(string relativePath, bool getInfo = true) => new cyDirectoryInfo(GetChildPath(relativePath), getInfo);

        public virtual IcyDriveInfo GetRootInfo() => new cyDriveInfo(FullName);

        public virtual IEnumerationContext GetEnumerationContext() => new FileSystemEnumerationContext(cyPath.PlatformNormalize(FullName));

        /// <summary>
        /// The next entry other than the . and .. that a Win32 listing gives.
        /// </summary>
        private static IcyFileSystemInfo NextEntry(IEnumerationContext context)
        {
            var item = context.FindNextEntry();
            while (item != null && (item.Name == "." || item.Name == ".."))
                item = context.FindNextEntry();
            return item;
        }
    }
}
