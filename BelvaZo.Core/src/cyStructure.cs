using System.Collections.Generic;
using System.IO;
using System.IO.Enumeration;
using System.Linq;

namespace BelvaZo.Core
{
    /// <summary>
    /// The folders and files below a root, each with an id and its path relative to the root,
    /// collected to be compared with or copied to a destination.
    /// </summary>
    public class cyStructure
    {
        private static readonly EnumerationOptions RECURSIVE_OPTIONS = new EnumerationOptions()
        {
            AttributesToSkip = FileAttributes.None, IgnoreInaccessible = false, RecurseSubdirectories = true
        };

        private readonly List<cyFileSystemInfo> items = new List<cyFileSystemInfo>();

        public cyStructure(IcyDirectoryInfo root)
        {
            Root = root ?? throw new ArgumentNullException(nameof(root));
        }

        private cyStructure()
        {
        }

        public IcyDirectoryInfo Root { get; }

        public FileInfoLevel InfoLevel { get; set; }

        /// <summary>
        /// Folder the structure is compared with, on the machine that compares it.
        /// </summary>
        public string Destination { get; set; }

        /// <summary>
        /// Block size of the hash table's offsets.
        /// </summary>
        public int HashSize { get; set; } = 64 * 1024;

        /// <summary>
        /// Per entry id, the offsets of the blocks to copy and their hashes; an entry without one
        /// is copied whole.
        /// </summary>
        public Dictionary<int, Dictionary<long, byte[]>> HashTable { get; } = new Dictionary<int, Dictionary<long, byte[]>>();

        public long TotalSize => items.Where(item => !item.IsDirectory).Sum(item => item.Length);

        /// <summary>
        /// Collects the entries below the root; parents come before their children.
        /// </summary>
        public void Get()
        {
            items.Clear();
            var rootPath = cyPath.PlatformNormalize(Root.FullName);
            var enumerator = new DelegateFileSystemEnumeratorEnumerator<cyFileSystemInfo>(rootPath,
                (ref FileSystemEntry entry) => entry.IsDirectory ? new cyDirectoryInfo(ref entry) : new cyFileInfo(ref entry),
                RECURSIVE_OPTIONS);
            using (enumerator)
            {
                while (enumerator.MoveNext())
                {
                    var item = enumerator.Current;
                    item.Id = items.Count + 1;
                    item.RelativePath = Path.GetRelativePath(rootPath, item.FullName);
                    items.Add(item);
                }
            }
        }

        /// <summary>
        /// Gives the relative paths backslashes, for a Windows destination.
        /// </summary>
        public void ConvertToWindowsRelativePaths()
        {
            foreach (var item in items)
                item.RelativePath = item.RelativePath.Replace('/', '\\');
        }

        public IcyDirectoryInfo[] GetDirectories() => items.OfType<IcyDirectoryInfo>().ToArray();

        public IcyFileInfo[] GetFiles() => items.OfType<IcyFileInfo>().ToArray();

        internal IEnumerable<cyFileSystemInfo> Items => items;

        public void Remove(IcyFileSystemInfo item) => items.Remove(item as cyFileSystemInfo);

        public bool IsHashTablePresent(int id) => HashTable.ContainsKey(id);

        /// <summary>
        /// The entries the diff list names, with this structure's settings.
        /// </summary>
        public cyStructure FromDiffList(cyDiffList<int, FileInfoLevel> list)
        {
            if (list is null)
                throw new ArgumentNullException(nameof(list));

            var result = new cyStructure(Root) { InfoLevel = InfoLevel, Destination = Destination, HashSize = HashSize };
            result.items.AddRange(items.Where(item => list.ContainsKey(item.Id)));
            return result;
        }

        public byte[] ToByteArray()
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(Destination ?? string.Empty);
                writer.Write((int)InfoLevel);
                writer.Write(items.Count);
                foreach (var item in items)
                    item.Write(writer);
                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// A structure sent as bytes; its entries describe the sender's files and have no root.
        /// </summary>
        public static cyStructure FromByteArray(byte[] data)
        {
            using (var reader = new BinaryReader(new MemoryStream(data)))
            {
                var result = new cyStructure { Destination = reader.ReadString(), InfoLevel = (FileInfoLevel)reader.ReadInt32() };
                for (int count = reader.ReadInt32(); count > 0; count--)
                {
                    result.items.Add(cyFileSystemInfo.Read(reader,
                        (isDirectory, fullName) => isDirectory ? new cyDirectoryInfo(fullName, false) : new cyFileInfo(fullName, false)));
                }
                return result;
            }
        }
    }
}
