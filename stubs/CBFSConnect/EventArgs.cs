// Stand-in for the CBFS Connect callback arguments: the values the driver hands a callback and the ones the callback answers with.
namespace callback.CBFSConnect
{
    public class CbfsEventArgs : EventArgs
    {
        /// <summary>
        /// Win32 error code the callback answers with; 0 is success.
        /// </summary>
        public int ResultCode { get; set; }
    }

    public class CbfsErrorEventArgs : CbfsEventArgs
    {
        public int ErrorCode { get; set; }
        public string Description { get; set; }
    }

    public class CbfsMountEventArgs : CbfsEventArgs
    {
    }

    public class CbfsUnmountEventArgs : CbfsEventArgs
    {
    }

    public class CbfsGetVolumeSizeEventArgs : CbfsEventArgs
    {
        public long TotalSectors { get; set; }
        public long AvailableSectors { get; set; }
    }

    public class CbfsGetVolumeLabelEventArgs : CbfsEventArgs
    {
        public string Buffer { get; set; }
    }

    public class CbfsSetVolumeLabelEventArgs : CbfsEventArgs
    {
    }

    public class CbfsGetVolumeIdEventArgs : CbfsEventArgs
    {
        public int VolumeId { get; set; }
    }

    public class CbfsFileTimesEventArgs : CbfsEventArgs
    {
        public DateTime CreationTime { get; set; }
        public DateTime LastAccessTime { get; set; }
        public DateTime LastWriteTime { get; set; }
    }

    public class CbfsGetFileInfoEventArgs : CbfsFileTimesEventArgs
    {
        public string FileName { get; set; }
        public bool FileExists { get; set; }
        public long Attributes { get; set; }
        public long Size { get; set; }
        public long AllocationSize { get; set; }
    }

    public class CbfsSetFileAttributesEventArgs : CbfsFileTimesEventArgs
    {
        public IntPtr FileContext { get; set; }
        public long Attributes { get; set; }
    }

    public class CbfsEnumerateDirectoryEventArgs : CbfsFileTimesEventArgs
    {
        /// <summary>
        /// Folder being listed, relative to the drive root.
        /// </summary>
        public string DirectoryName { get; set; }
        public string Mask { get; set; }
        public bool Restart { get; set; }
        public IntPtr EnumerationContext { get; set; }
        public bool FileFound { get; set; }
        public string FileName { get; set; }
        public long Attributes { get; set; }
        public long Size { get; set; }
        public long AllocationSize { get; set; }
    }

    public class CbfsCloseDirectoryEnumerationEventArgs : CbfsEventArgs
    {
        public IntPtr EnumerationContext { get; set; }
    }

    public class CbfsIsDirectoryEmptyEventArgs : CbfsEventArgs
    {
        public IntPtr DirectoryContext { get; set; }
        public bool IsEmpty { get; set; }
    }

    public class CbfsCreateFileEventArgs : CbfsEventArgs
    {
        public string FileName { get; set; }
        public int Attributes { get; set; }
        public IntPtr FileContext { get; set; }
    }

    public class CbfsOpenFileEventArgs : CbfsEventArgs
    {
        public string FileName { get; set; }
        public int DesiredAccess { get; set; }
        public int Attributes { get; set; }
        public IntPtr FileContext { get; set; }
    }

    public class CbfsCloseFileEventArgs : CbfsEventArgs
    {
        public IntPtr FileContext { get; set; }
        public bool PendingDeletion { get; set; }
    }

    public class CbfsSetAllocationSizeEventArgs : CbfsEventArgs
    {
        public IntPtr FileContext { get; set; }
        public long AllocationSize { get; set; }
    }

    public class CbfsSetFileSizeEventArgs : CbfsEventArgs
    {
        public IntPtr FileContext { get; set; }
        public long Size { get; set; }
    }

    public class CbfsCanFileBeDeletedEventArgs : CbfsEventArgs
    {
        public bool CanBeDeleted { get; set; }
    }

    public class CbfsDeleteFileEventArgs : CbfsEventArgs
    {
        public string FileName { get; set; }
    }

    public class CbfsRenameOrMoveFileEventArgs : CbfsEventArgs
    {
        public string FileName { get; set; }
        public string NewFileName { get; set; }
    }

    public class CbfsReadFileEventArgs : CbfsEventArgs
    {
        public IntPtr FileContext { get; set; }
        public long Position { get; set; }
        public IntPtr Buffer { get; set; }
        public long BytesToRead { get; set; }
        public long BytesRead { get; set; }
    }

    public class CbfsWriteFileEventArgs : CbfsEventArgs
    {
        public IntPtr FileContext { get; set; }
        public long Position { get; set; }
        public IntPtr Buffer { get; set; }
        public long BytesToWrite { get; set; }
        public long BytesWritten { get; set; }
    }
}
