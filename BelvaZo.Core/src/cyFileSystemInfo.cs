using System.IO;
using System.IO.Enumeration;
using Win32API.Headers.Winbase.Structures;

namespace BelvaZo.Core
{
    /// <summary>
    /// Common part of the file and folder infos: the cached attributes, times and size of one
    /// entry, read on demand and written back by the Set methods.
    /// </summary>
    [Serializable]
    public abstract class cyFileSystemInfo : IcyFileSystemInfo
    {
        /// <summary>
        /// -1 the entry could not be read, 0 its data is loaded, 1 not read yet.
        /// </summary>
        protected int _dataInitialised = 1;

        private FileAttributes attributes;
        private DateTime creationTime;
        private DateTime lastAccessTime;
        private DateTime lastWriteTime;
        private long length;

        protected cyFileSystemInfo()
        {
        }

        protected cyFileSystemInfo(ref FileSystemEntry entry)
        {
            // The full path is built now, since the entry is only valid during enumeration.
            FullName = entry.ToFullPath();
            // Directories get a zero length, matching what TryGetAttributeData gives for them off
            // Windows.
            SetData(entry.Attributes, entry.CreationTimeUtc.UtcDateTime, entry.LastAccessTimeUtc.UtcDateTime,
                entry.LastWriteTimeUtc.UtcDateTime, entry.IsDirectory ? 0 : entry.Length);
        }

        protected cyFileSystemInfo(string fileName, bool getInfo)
        {
            // Whitespace-only names are rejected the same way as null.
            if (string.IsNullOrWhiteSpace(fileName))
                throw new ArgumentNullException(nameof(fileName));

            FullName = fileName;
            if (getInfo)
                GetFileInfo();
        }

        protected cyFileSystemInfo(WIN32_FILE_ATTRIBUTE_DATA data, string fileName)
        {
            FullName = fileName;
            SetData(data);
        }

        public int Id { get; internal set; }

        public string FullName { get; protected set; }

        public string Name
        {
            get
            {
                // Both separators count, so a Windows path names its entry on any platform.
                var path = FullName.TrimEnd('\\', '/');
                // For example, "C:\a\b\" gives "b", and a name with no separator is returned whole
                // because LastIndexOfAny gives -1.
                return path.Substring(path.LastIndexOfAny(new[] { '\\', '/' }) + 1);
            }
        }

        public string RelativePath { get; internal set; }

        public abstract bool Exists { get; }

        /// <summary>
        /// IsDirectory and IsFile are both false until data is loaded, and both stay false for a
        /// missing entry.
        /// </summary>
        public bool IsDirectory => _dataInitialised == 0 && (attributes & FileAttributes.Directory) == FileAttributes.Directory;

        public bool IsFile => _dataInitialised == 0 && (attributes & FileAttributes.Directory) == 0;

        /// <summary>
        /// This does not check _dataInitialised and reads whatever attributes are cached, which is
        /// 0 for a missing entry.
        /// </summary>
        public bool IsReadOnly => (attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly;

        public long Length => length;

        public FileAttributes Attributes
        {
            // The setters change only the cached values, and nothing reaches the disk until a Set
            // method runs.
            get => attributes;
            set => attributes = value;
        }

        public DateTime CreationTime
        {
            get => creationTime;
            set => creationTime = value;
        }

        public DateTime LastAccessTime
        {
            get => lastAccessTime;
            set => lastAccessTime = value;
        }

        public DateTime LastWriteTime
        {
            get => lastWriteTime;
            set => lastWriteTime = value;
        }

        protected string UNCFileName => cyPath.GetUNCExtendedPath(FullName);

        public virtual void GetFileInfo()
        {
            if (cyFile.TryGetAttributeData(FullName, out var data, false))
                SetData(data);
            else
                SetMissing();
        }

        public virtual void SetAtributes()
        {
            cyFile.SetFileAttributes(UNCFileName, Attributes);
        }

        public virtual void SetFileTimes()
        {
            cyFile.SetFileTime(UNCFileName, CreationTime, LastAccessTime, LastWriteTime);
        }

        public void SetFileInfo()
        {
            // Times first: a read-only attribute set before would not stop them, but keeps the
            // order the same on every platform.
            SetFileTimes();
            SetAtributes();
        }

        public abstract void Delete();

        public virtual void MoveTo(string destinationFileName)
        {
            cyFile.MoveFile(UNCFileName, destinationFileName);
            // FullName takes the destination as given, and the cached data is kept without being
            // read again.
            FullName = destinationFileName;
        }

        protected void SetData(WIN32_FILE_ATTRIBUTE_DATA data)
        {
            SetData((FileAttributes)data.fileAttributes,
                cyFile.FileTimeToDateTime(data.ftCreationTimeHigh, data.ftCreationTimeLow),
                cyFile.FileTimeToDateTime(data.ftLastAccessTimeHigh, data.ftLastAccessTimeLow),
                cyFile.FileTimeToDateTime(data.ftLastWriteTimeHigh, data.ftLastWriteTimeLow),
                cyFile.GetFileSize(ref data.fileSizeHigh, ref data.fileSizeLow));
        }

        internal void SetData(FileAttributes fileAttributes, DateTime creation, DateTime lastAccess, DateTime lastWrite, long size)
        {
            attributes = fileAttributes;
            creationTime = creation;
            lastAccessTime = lastAccess;
            lastWriteTime = lastWrite;
            length = size;
            // The entry is marked loaded only after every field is assigned.
            _dataInitialised = 0;
        }

        protected void SetMissing()
        {
            // The times keep their previous values, and only the attributes and length are
            // cleared.
            attributes = 0;
            length = 0;
            _dataInitialised = -1;
        }

        /// <summary>
        /// Writes the entry for the byte forms of a structure or a diff list.
        /// </summary>
        internal void Write(BinaryWriter writer)
        {
            // The field order must match Read exactly.
            writer.Write(IsDirectory);
            writer.Write(Id);
            writer.Write(FullName);
            // A null RelativePath is written as empty and reads back as an empty string.
            writer.Write(RelativePath ?? string.Empty);
            writer.Write((int)attributes);
            // Ticks are written without their kind, and Read restores them as UTC.
            writer.Write(creationTime.Ticks);
            writer.Write(lastAccessTime.Ticks);
            writer.Write(lastWriteTime.Ticks);
            writer.Write(length);
        }

        /// <summary>
        /// Reads an entry written by Write; create makes the info from (isDirectory, fullName).
        /// </summary>
        internal static cyFileSystemInfo Read(BinaryReader reader, Func<bool, string, cyFileSystemInfo> create)
        {
            var isDirectory = reader.ReadBoolean();
            var id = reader.ReadInt32();
            // FullName is read before create is called because create needs it.
            var item = create(isDirectory, reader.ReadString());
            item.Id = id;
            item.RelativePath = reader.ReadString();
            // The written flag only chooses the type, and IsDirectory afterwards comes from these
            // attributes.
            item.SetData((FileAttributes)reader.ReadInt32(),
                new DateTime(reader.ReadInt64(), DateTimeKind.Utc),
                new DateTime(reader.ReadInt64(), DateTimeKind.Utc),
                new DateTime(reader.ReadInt64(), DateTimeKind.Utc),
                reader.ReadInt64());
            return item;
        }

        public override string ToString() => FullName;
    }
}
