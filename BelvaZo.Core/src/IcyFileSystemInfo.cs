using System.IO;

namespace BelvaZo.Core
{
    /// <summary>
    /// A file or folder, on this machine or on the far end of a dispatcher. Times are UTC. Setting
    /// Attributes or a time only changes the cached value; SetAtributes, SetFileTimes or
    /// SetFileInfo write them.
    /// </summary>
    public interface IcyFileSystemInfo
    {
        int Id { get; }
        string Name { get; }
        string FullName { get; }
        /// <summary>
        /// Path below the root of the structure the entry was collected in.
        /// </summary>
        string RelativePath { get; }
        bool Exists { get; }
        bool IsDirectory { get; }
        bool IsFile { get; }
        bool IsReadOnly { get; }
        long Length { get; }
        FileAttributes Attributes { get; set; }
        DateTime CreationTime { get; set; }
        DateTime LastAccessTime { get; set; }
        DateTime LastWriteTime { get; set; }
        /// <summary>
        /// Reads the entry's data again.
        /// </summary>
        void GetFileInfo();
        void SetAtributes();
        void SetFileTimes();
        /// <summary>
        /// Writes times and attributes in one go.
        /// </summary>
        void SetFileInfo();
        void Delete();
        void MoveTo(string destinationFileName);
    }

    public interface IcyFileInfo : IcyFileSystemInfo
    {
        Stream Open(FileMode Mode, FileAccess Access, FileShare Share, int BufferSize, FileOptions Options);
    }

    public interface IcyDirectoryInfo : IcyFileSystemInfo
    {
        bool IsRoot { get; }
        bool IsEmpty { get; }
        /// <summary>
        /// Bytes of all files below the folder.
        /// </summary>
        long TotalSize { get; }
        void Create();
        string GetChildPath(string relativePath);
        IcyFileInfo GetChildFileInfo(string relativePath, bool getInfo = true);
        IcyDirectoryInfo GetChildDirectoryInfo(string relativePath, bool getInfo = true);
        IcyDriveInfo GetRootInfo();
        /// <summary>
        /// A listing of the folder's own entries.
        /// </summary>
        IEnumerationContext GetEnumerationContext();
    }

    public interface IcyDriveInfo
    {
        ulong TotalSize { get; }
        ulong AvailableFreeSpace { get; }
    }

    /// <summary>
    /// A drive of the far end of a dispatcher.
    /// </summary>
    public interface IcyRemoteDriveInfo : IcyDriveInfo
    {
    }

    /// <summary>
    /// A listing walked one entry at a time; FindNextEntry gives null at the end.
    /// </summary>
    public interface IEnumerationContext : IDisposable
    {
        IcyFileSystemInfo FindNextEntry();
        void Close();
    }

    /// <summary>
    /// A copy job (see cySyncBase).
    /// </summary>
    public interface IcySync
    {
    }
}
