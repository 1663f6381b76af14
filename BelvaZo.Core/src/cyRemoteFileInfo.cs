using System.IO;
using SharedLib.Dispatcher;
using Win32API.Headers.Winbase.Structures;

namespace BelvaZo.Core
{
    /// <summary>
    /// A file on the far end of a dispatcher; reads, writes and metadata go through remote file
    /// operations.
    /// </summary>
    [Serializable]
    public class cyRemoteFileInfo : cyFileInfo
    {
        public cyRemoteFileInfo(string fileName, IMessageDispatcher dispatcher, bool getInfo) : base(fileName, false)
        {
            // Set before GetFileInfo, because that query goes through the dispatcher.
            Dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            if (getInfo)
                GetFileInfo();
        }

        public cyRemoteFileInfo(WIN32_FILE_ATTRIBUTE_DATA data, string fileName, IMessageDispatcher dispatcher) : base(data, fileName)
        {
            Dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        }

        /// <summary>
        /// Not serialized, so a deserialized copy has a null Dispatcher.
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
                // A failed query counts as a missing entry, as the local TryGetAttributeData does.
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

        /// <summary>
        /// CreateNew fails if the file already exists, and FileShare.None keeps others out while it
        /// is open.
        /// </summary>
        public override Stream Create(int bufferSize) => Open(FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, bufferSize, FileOptions.None);

        public override Stream Open(FileMode Mode, FileAccess Access, FileShare Share, int BufferSize, FileOptions Options)
        {
            int handle = cyFile.Open(FullName, Mode, Access, Share, BufferSize, Options, Dispatcher);
            // A zero handle is the only failure sign checked here.
            if (handle == 0)
                throw new IOException($"Remote file {FullName} could not be opened.");
            return new cyRemoteFileStream(handle, Access, Dispatcher);
        }

        protected override void OnDelete() => cyFile.Delete(FullName, Dispatcher);
    }
}
