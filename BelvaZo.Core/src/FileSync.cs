namespace BelvaZo.Core
{
    /// <summary>
    /// Stage of a file copy that failed.
    /// </summary>
    public enum FileSyncOperation
    {
        SourceOpen,
        DestinationOpen,
        DestinationResize,
        StreamSync,
        SourceClose,
        DestinationClose,
        AttributeSync,
        CleanUp,
    }

    /// <summary>
    /// Carries the stage at which a copy failed, so a caller can tell an open failure from a close
    /// or clean-up failure.
    /// </summary>
    public class FileSyncException : Exception
    {
        public FileSyncException(string message, FileSyncOperation operation, IcyFileSystemInfo source, IcyFileSystemInfo destination, Exception inner)
            : base(message, inner)
        {
            Operation = operation;
        }

        public FileSyncOperation Operation { get; }
    }

    public class FileChangedEventArgs : EventArgs
    {
        public FileChangedEventArgs(IcyFileSystemInfo currentFile, IcyFileSystemInfo previousFile)
        {
            CurrentFile = currentFile;
            PreviousFile = previousFile;
        }

        public IcyFileSystemInfo CurrentFile { get; }

        public IcyFileSystemInfo PreviousFile { get; }
    }

    /// <summary>
    /// Carries no data; subscribers learn only that progress happened.
    /// </summary>
    public class SyncProgressEventArgs : EventArgs
    {
    }
}
