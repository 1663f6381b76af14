// Stand-in for the CBFS Connect file-system driver library: keeps what it is told (storage, mounting points, mounted media) and raises no callbacks, since no kernel driver stands behind it.
using System.Collections.Generic;

namespace callback.CBFSConnect
{
    public enum CbfsFileCaches
    {
        fcNone,
    }

    public class Cbfs
    {
        public int StorageType { get; set; }

        public string RuntimeLicense { get; set; }

        public CbfsFileCaches FileCache { get; set; }

        public string FileSystemName { get; set; }

        public bool UseDirectoryEmptyCheck { get; set; }

        /// <summary>
        /// The product id given to Initialize.
        /// </summary>
        public string ProductId { get; private set; }

        public bool StorageCreated { get; private set; }

        public bool Active { get; private set; }

        public List<string> MountingPoints { get; } = new List<string>();

        public event EventHandler<CbfsErrorEventArgs> OnError;
        public event EventHandler<CbfsMountEventArgs> OnMount;
        public event EventHandler<CbfsUnmountEventArgs> OnUnmount;
        public event EventHandler<CbfsGetVolumeSizeEventArgs> OnGetVolumeSize;
        public event EventHandler<CbfsGetVolumeLabelEventArgs> OnGetVolumeLabel;
        public event EventHandler<CbfsSetVolumeLabelEventArgs> OnSetVolumeLabel;
        public event EventHandler<CbfsGetVolumeIdEventArgs> OnGetVolumeId;
        public event EventHandler<CbfsCreateFileEventArgs> OnCreateFile;
        public event EventHandler<CbfsOpenFileEventArgs> OnOpenFile;
        public event EventHandler<CbfsCloseFileEventArgs> OnCloseFile;
        public event EventHandler<CbfsGetFileInfoEventArgs> OnGetFileInfo;
        public event EventHandler<CbfsEnumerateDirectoryEventArgs> OnEnumerateDirectory;
        public event EventHandler<CbfsCloseDirectoryEnumerationEventArgs> OnCloseDirectoryEnumeration;
        public event EventHandler<CbfsSetAllocationSizeEventArgs> OnSetAllocationSize;
        public event EventHandler<CbfsSetFileSizeEventArgs> OnSetFileSize;
        public event EventHandler<CbfsSetFileAttributesEventArgs> OnSetFileAttributes;
        public event EventHandler<CbfsCanFileBeDeletedEventArgs> OnCanFileBeDeleted;
        public event EventHandler<CbfsDeleteFileEventArgs> OnDeleteFile;
        public event EventHandler<CbfsRenameOrMoveFileEventArgs> OnRenameOrMoveFile;
        public event EventHandler<CbfsReadFileEventArgs> OnReadFile;
        public event EventHandler<CbfsWriteFileEventArgs> OnWriteFile;
        public event EventHandler<CbfsIsDirectoryEmptyEventArgs> OnIsDirectoryEmpty;

        public void Initialize(string productId)
        {
            ProductId = productId;
        }

        public void CreateStorage()
        {
            if (ProductId is null)
                throw new InvalidOperationException("Initialize must be called before CreateStorage.");
            StorageCreated = true;
        }

        public void MountMedia(int timeout)
        {
            if (!StorageCreated)
                throw new InvalidOperationException("No storage created.");
            Active = true;
        }

        public void UnmountMedia(bool forceUnmount)
        {
            Active = false;
        }

        public void AddMountingPoint(string mountingPoint, int flags, long authenticationId)
        {
            MountingPoints.Add(mountingPoint);
        }

        /// <summary>
        /// Removes the named mounting point, or without a name the one at index.
        /// </summary>
        public void RemoveMountingPoint(int index, string mountingPoint, int flags, long authenticationId)
        {
            if (mountingPoint is null)
                MountingPoints.RemoveAt(index);
            else
                MountingPoints.Remove(mountingPoint);
        }
    }
}
