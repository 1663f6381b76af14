using System.IO;
using SharedLib.Dispatcher;
using Win32API.Headers.Winbase.Structures;

namespace BelvaZo.Core
{
    /// <summary>
    /// A folder on the far end of a dispatcher. Child paths are joined as Windows paths, the
    /// hosts' form; the far end brings them to its own platform.
    /// </summary>
    [Serializable]
    public class cyRemoteDirectoryInfo : cyDirectoryInfo
    {
        /// <summary>
        /// With getInfo false no request is sent, and the metadata stays unread until GetFileInfo
        /// is called.
        /// </summary>
        public cyRemoteDirectoryInfo(string path, IMessageDispatcher dispatcher, bool getInfo)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentNullException(nameof(path));
            FullName = path;
            Dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            if (getInfo)
                GetFileInfo();
        }

        public cyRemoteDirectoryInfo(WIN32_FILE_ATTRIBUTE_DATA data, string path, IMessageDispatcher dispatcher) : base(data, path)
        {
            Dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        }

        /// <summary>
        /// Not serialized, so a deserialized copy has a null Dispatcher and cannot reach the far
        /// end.
        /// </summary>
        [field: NonSerialized]
        public IMessageDispatcher Dispatcher { get; }

        public override void GetFileInfo()
        {
            try
            {
                SetData(cyFile.GetRemoteFileAttributes(FullName, Dispatcher));
            }
            catch
            {
                // Any failure, including one from the dispatcher itself, marks the folder missing
                // instead of throwing.
                SetMissing();
            }
        }

        public override void SetAtributes() => cyFile.SetFileAttributes(FullName, Attributes, Dispatcher);

        public override void SetFileTimes() => cyFile.SetFileTime(FullName, CreationTime, LastAccessTime, LastWriteTime, Dispatcher);

        public override void MoveTo(string destinationFileName)
        {
            cyFile.MoveFile(FullName, destinationFileName, Dispatcher);
            // The name is updated only after MoveFile returns, so a failed move keeps the old
            // name.
            FullName = destinationFileName;
        }

        public override void Create()
        {
            cyDirectory.CreateDirectory(FullName, Dispatcher);
            // Refreshed so that Exists and the other metadata describe the folder just created.
            GetFileInfo();
        }

        public override void Delete() => cyDirectory.RemoveDirectory(FullName, false, Dispatcher);

        public override string GetChildPath(string relativePath) => cyPath.CombineWindows(FullName, relativePath);

        public override IcyFileInfo GetChildFileInfo(string relativePath, bool getInfo = true) => new cyRemoteFileInfo(GetChildPath(relativePath), Dispatcher, getInfo);

        public override IcyDirectoryInfo GetChildDirectoryInfo(string relativePath, bool getInfo = true) => new cyRemoteDirectoryInfo(GetChildPath(relativePath), Dispatcher, getInfo);

        public override IcyDriveInfo GetRootInfo() => cyDrive.GetDriveInfo(FullName, Dispatcher);

        /// <summary>
        /// The "*" pattern asks the far end for every entry of the folder.
        /// </summary>
        public override IEnumerationContext GetEnumerationContext() => new RemoteEnumerationContext(Path.Combine(FullName, "*"), Dispatcher);
    }
}
