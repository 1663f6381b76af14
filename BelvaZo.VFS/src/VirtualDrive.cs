/*
 * Presents the directory tree under Root as a virtual drive by answering the file-system callbacks
 * of a Cbfs object. The constructor builds that object and subscribes every handler before the
 * storage is created. Create and open callbacks resolve names against Root and store an open
 * BufferedStream, wrapped in a StreamUnion, or an IcyDirectoryInfo behind a GCHandle in the
 * callback's FileContext. Later read, write, size and attribute callbacks recover that object from
 * the handle, and OnCloseFile releases it. When IsReadOnly is set, modifying callbacks answer
 * ERROR_ACCESS_DENIED; other failures become ResultCode values through ParseNativeError, and
 * TotalSectors and FreeSectors keep the capacity and free space reported to the system.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using callback.CBFSConnect;
using CoreLib;
using Microsoft.Win32.SafeHandles;

using BelvaZo.Core;

namespace BelvaZo.VFS {
    public partial class VirtualDrive : VirtualDriveBase {
        /// <summary>
        /// Created once by OnCreateFileSystem; every callback subscription and every mount and
        /// unmount call goes through this instance.
        /// </summary>
        private Cbfs fileSystem;
        /// <summary>
        /// Timeout that Mount passes to MountMedia; the setter rejects negative values and leaves
        /// the default at 0.
        /// </summary>
        private int mountMediaTimeout;
        /// <summary>
        /// Win32 FILE_ATTRIBUTE_DIRECTORY bit (0x10), tested by IsDirectoryAttribute against the
        /// attributes in create and open callbacks.
        /// </summary>
        private const uint DIRECTORY_ATTRIBUTE     = 16u;
        /// <summary>
        /// FILE_WRITE_DATA bit of a Win32 access mask, tested by IsWriteAccess so that a read-only
        /// drive can refuse opens for writing.
        /// </summary>
        private const uint FILE_WRITE_ACCESS       = 2u;
        /// <summary>
        /// Win32 read-only attribute bit; when OnOpenFile sees it, it removes Write from the
        /// FileAccess used to open the stream.
        /// </summary>
        private const uint FILE_ATTRIBUTE_READONLY = 1u;
        /// <summary>
        /// Win32 error code put in ResultCode whenever a modifying callback is refused on a
        /// read-only drive, and for every volume label change.
        /// </summary>
        private const int ERROR_ACCESS_DENIED      = 5;
        /// <summary>
        /// Win32 ERROR_DISK_FULL, returned by OnSetAllocationSize when FreeSectors cannot cover the
        /// extra sectors asked for.
        /// </summary>
        private const int ERROR_NO_SPACE           = 112;
        /// <summary>
        /// Upper bound used by GetMaxIntValue, so that a byte count from a callback fits the int
        /// length of a Span.
        /// </summary>
        private const long INT_MAX_VALUE_LONG      = int.MaxValue;

        /// <summary>
        /// Raised directly by OnGetVolumeSize when computing sizes fails, and by RaiseErrorEvent,
        /// which also guards against handler exceptions.
        /// </summary>
        public event EventHandler<ExceptionEventArgs> Error;

        /// <summary>
        /// Uses the defaults of the full constructor: VolumeHost storage, size 0 and a read-only
        /// drive.
        /// </summary>
        public VirtualDrive(IcyDirectoryInfo root)
            : this(root, StorageType.VolumeHost, 0, true) {
            // nop
            }

        /// <summary>
        /// Same defaults as the single-argument constructor except for the storage type: size 0 and
        /// read-only.
        /// </summary>
        public VirtualDrive(IcyDirectoryInfo root, StorageType storageType)
            : this(root, storageType, 0, true) {
            // nop
            }

        /// <summary>
        /// A null root throws before any Cbfs object exists. VolumeSize is set before
        /// OnCreateFileSystem and turns the size in MiB into TotalSectors with the initial 512-byte
        /// SectorSize, so size 0 leaves TotalSectors at 0, which OnGetVolumeSize then reads as "use
        /// the real drive" when Root is a root directory.
        /// </summary>
        public VirtualDrive(IcyDirectoryInfo root, StorageType storageType, long size, bool readOnly) {
            this.Root = root ?? throw new ArgumentNullException(nameof(root));
            this.IsReadOnly = readOnly;
            this.VolumeSize = size;
            OnCreateFileSystem(storageType);
        }

        /// <summary>
        /// Private accessor for the Cbfs instance, used by MountMedia, Unmount and AddMountPoint.
        /// </summary>
        private Cbfs FileSystem {
            get {
                return fileSystem;
            }
            set {
                if (fileSystem == null)
                    throw new ArgumentNullException(nameof(fileSystem));
                fileSystem = value;
            }
        }

        /// <summary>
        /// Base directory that every file name from a callback is resolved against through
        /// GetChildFileInfo, GetChildDirectoryInfo or GetChildPath.
        /// </summary>
        public IcyDirectoryInfo Root { get; protected set; }

        /// <summary>
        /// Returned unchanged by OnGetVolumeLabel; if never set, the label handed back is null.
        /// </summary>
        public string Label { get; set; }

        public int MountMediaTimeout {
            get {
                return mountMediaTimeout;
            }
            set {
                if (value < 0)
                    throw new ArgumentOutOfRangeException(nameof(MountMediaTimeout));
                mountMediaTimeout = value;
            }
        }

        /// <summary>
        /// Size in MiB, kept as a sector count rather than stored itself. Setting 100 with 512-byte
        /// sectors gives TotalSectors = 100 * 1048576 / 512 = 204800, and the getter turns that
        /// back into 204800 * 512 / 1048576 = 100; a size that is not a whole number of sectors is
        /// rounded down by the integer division.
        /// </summary>
        public long VolumeSize {
            get {
                return TotalSectors * SectorSize / 1024 / 1024;
            }
            set {
                if (value < 0)
                    throw new ArgumentOutOfRangeException(nameof(VolumeSize), "Volume size may not be less than zero.");
                this.TotalSectors = (value * 1024 * 1024)/SectorSize;
            }
        }

        /// <summary>
        /// Free space in sectors, refreshed by OnGetVolumeSize and moved up or down by
        /// OnSetAllocationSize; the setter throws on negative values.
        /// </summary>
        protected long freeSectors;
        public long FreeSectors {
            get {
                return freeSectors;
            }
            protected set {
                if (value < 0)
                    throw new ArgumentOutOfRangeException(nameof(FreeSectors), "Free sectors may not be less than zero.");
                freeSectors = value;
            }
        }

        /// <summary>
        /// Capacity in sectors, written by the VolumeSize setter and by OnGetVolumeSize; negative
        /// values throw.
        /// </summary>
        protected long totalSectors;
        public long TotalSectors {
            get {
                return totalSectors;
            }
            protected set {
                if (value < 0)
                    throw new ArgumentOutOfRangeException(nameof(TotalSectors), "Total sectors may not be less than zero.");
                totalSectors = value;
            }
        }

        /// <summary>
        /// Bytes per sector, 512 unless changed; it is the divisor for every conversion between
        /// bytes and sectors in this class.
        /// </summary>
        protected long sectorSize = 512;
        public long SectorSize {
            get {
                return sectorSize;
            }
            set {
                if (sectorSize < 512 || sectorSize > 4096) {
                    throw new ArgumentOutOfRangeException(nameof(SectorSize), value,
                                                          "Sector size must be at least 512 or multiple of 512 and not exceed value of 4096.");
                }
                sectorSize = value;
            }
        }

        /// <summary>
        /// Buffer size passed to fileInfo.Open when OnCreateFile creates a file; the setter accepts
        /// only positive values.
        /// </summary>
        private int fileCreateBuffer = 8192;
        public int FileCreateBufferSize {
            get {
                return fileCreateBuffer;
            }
            set {
                if (value <= 0)
                    throw new ArgumentOutOfRangeException(nameof(FileCreateBufferSize));
                fileCreateBuffer = value;
            }
        }

        /// <summary>
        /// Buffer size passed to fileInfo.Open when OnOpenFile opens an existing file; the setter
        /// accepts only positive values.
        /// </summary>
        private int fileOpenBuffer = 8192;
        public int FileOpenBufferSize {
            get {
                return fileOpenBuffer;
            }
            set {
                if (value <= 0)
                    throw new ArgumentOutOfRangeException(nameof(FileOpenBufferSize));
                fileOpenBuffer = value;
            }
        }

        /// <summary>
        /// Runs once from the constructor and throws if a Cbfs object already exists or the storage
        /// type is not a defined StorageType value. All handlers, the disabled file cache, the NTFS
        /// file-system name and the directory-empty check are set before Initialize and
        /// CreateStorage are called in that order, so the storage exists with its callbacks wired
        /// from the start.
        /// </summary>
        protected virtual void OnCreateFileSystem(StorageType storageType) {
            if (fileSystem != null) {
                throw new ArgumentException("File system is already created.", nameof(fileSystem));
            }

            if (!Enum.IsDefined(typeof (StorageType), storageType)) {
                throw new ArgumentException("Invalid storage type specified.", nameof(storageType));
            }

            fileSystem = new Cbfs { StorageType      = (int) storageType,
                                    RuntimeLicense = "YOUR_CBFS_RUNTIME_LICENSE" };
            fileSystem.OnError                     += OnFileSystemError;
            fileSystem.OnMount                     += OnFileSystemMount;
            fileSystem.OnUnmount                   += OnFileSystemUnMount;
            fileSystem.OnGetVolumeSize             += OnGetVolumeSize;
            fileSystem.OnGetVolumeLabel            += OnGetVolumeLabel;
            fileSystem.OnSetVolumeLabel            += OnSetVolumeLabel;
            fileSystem.OnGetVolumeId               += OnGetVolumeId;
            fileSystem.OnCreateFile                += OnCreateFile;
            fileSystem.OnOpenFile                  += OnOpenFile;
            fileSystem.OnCloseFile                 += OnCloseFile;
            fileSystem.OnGetFileInfo               += OnGetFileInfo;
            fileSystem.OnEnumerateDirectory        += OnEnumerateDirectory;
            fileSystem.OnCloseDirectoryEnumeration += OnCloseDirectoryEnumeration;
            fileSystem.OnSetAllocationSize         += OnSetAllocationSize;
            fileSystem.OnSetFileSize               += OnSetFileSize;
            fileSystem.OnSetFileAttributes         += OnSetFileAttributes;
            fileSystem.OnCanFileBeDeleted          += OnCanFileBeDeleted;
            fileSystem.OnDeleteFile                += OnDeleteFile;
            fileSystem.OnRenameOrMoveFile          += OnRenameOrMoveFile;
            fileSystem.OnReadFile                  += OnReadFile;
            fileSystem.OnWriteFile                 += OnWriteFile;
            fileSystem.OnIsDirectoryEmpty          += OnIsDirectoryEmpty;
            fileSystem.FileCache                   = CbfsFileCaches.fcNone;
            fileSystem.FileSystemName              = "NTFS";
            // Pairs with the OnIsDirectoryEmpty handler subscribed above, which answers the
            // question from the IcyDirectoryInfo kept in the directory context.
            fileSystem.UseDirectoryEmptyCheck      = true;

            fileSystem.Initialize("{db531ebb-5c4f-457a-bba0-33ef7f2171c0}");

            fileSystem.CreateStorage();
        }

        protected virtual void OnDestroyFileSystem() {
            // nop
        }

        /// <summary>
        /// Only writes the description and error code to the trace output; the Error event is not
        /// raised here.
        /// </summary>
        private void OnFileSystemError(object sender, CbfsErrorEventArgs e) {
            this.TraceErrorMessage(e.Description, e.ErrorCode);
        }

        protected virtual void OnFileSystemMount(object sender, CbfsMountEventArgs e) {
            // nop
            }

        protected virtual void OnFileSystemUnMount(object sender, CbfsUnmountEventArgs e) {
            // nop
            }

        /// <summary>
        /// Two cases. When Root is a drive root and VolumeSize is 0, the real drive's total and
        /// free bytes are divided by SectorSize. Otherwise the fixed TotalSectors is reported and
        /// free space is capacity minus the bytes under Root: 204800 sectors of 512 bytes give
        /// 104857600 bytes, and with 4194304 bytes used that leaves 100663296 / 512 = 196608 free
        /// sectors.
        /// </summary>
        protected virtual void OnGetVolumeSize(object sender, CbfsGetVolumeSizeEventArgs e) {
            long totalSectors          = 0;
            long availableSectors = 0;

            try {
                // The non-short-circuit & evaluates both operands; the branch is taken only when
                // both are true.
                if (this.Root.IsRoot & VolumeSize == 0) {
                    IcyDriveInfo info      = this.Root.GetRootInfo();
                    totalSectors                = (long)info.TotalSize / this.SectorSize;
                    availableSectors            = (long)info.AvailableFreeSpace / this.SectorSize;
                    this.FreeSectors            = availableSectors;
                }
                else {
                    totalSectors          = this.TotalSectors;
                    long size             = (long)this.Root.TotalSize;
                    // An empty Root reports the whole volume as free.
                    if (size == 0) {
                        availableSectors          = this.TotalSectors;
                    }
                    else {
                        long size2          = (this.TotalSectors * this.SectorSize) - size;
                        // Usage equal to or above the capacity reports zero free sectors rather
                        // than a negative count, which the FreeSectors setter would reject.
                        if (!(size2 > 0 & size < (this.TotalSectors * this.SectorSize)))    {
                            availableSectors                 = 0;
                    }
                        else {
                            availableSectors                 = size2 / this.SectorSize;
                    }
                    }
                    // Stores the computed counts, so FreeSectors is current before
                    // OnSetAllocationSize checks requests against it.
                    this.TotalSectors = totalSectors;
                    this.FreeSectors  = availableSectors;
                }
            }
            catch (Exception x) {
                // A failure is reported through the Error event and not through ResultCode, so the
                // call still ends in the finally block below.
                Error?.Invoke(this, new ExceptionEventArgs(x));
            }
            finally {
                // Runs even after an exception, reporting whichever counts were computed before
                // it, or 0 for those that were not.
                e.TotalSectors     = totalSectors;
                e.AvailableSectors = availableSectors;
            }
        }

        protected virtual void OnGetVolumeLabel(object sender, CbfsGetVolumeLabelEventArgs e) {
            e.Buffer = Label;
        }

        /// <summary>
        /// Any label change is refused and Label keeps its value.
        /// </summary>
        protected virtual void OnSetVolumeLabel(object sender, CbfsSetVolumeLabelEventArgs e) {
            // not implemented
            e.ResultCode = ERROR_ACCESS_DENIED;
        }

        protected virtual void OnGetVolumeId(object sender, CbfsGetVolumeIdEventArgs e) {
            // Reports the same fixed volume id on every call.
            e.VolumeId = 0x12345678;
        }

        /// <summary>
        /// Fills in the metadata for a path under Root. A directory counts as existing through
        /// IsDirectory even when Exists is false, and Size and AllocationSize are set only for
        /// files, both equal to the file length. Failures set ResultCode from ParseNativeError.
        /// </summary>
        protected virtual void OnGetFileInfo(object sender, CbfsGetFileInfoEventArgs e) {
            this.RunImpersonatedIfRequired(() => {
                try {
                    var fileInfo          = this.Root.GetChildFileInfo(e.FileName);
                    e.FileExists          = fileInfo.Exists || fileInfo.IsDirectory;

                    if (e.FileExists) {
                        e.CreationTime    = fileInfo.CreationTime;
                        e.LastAccessTime  = fileInfo.LastAccessTime;
                        e.LastWriteTime   = fileInfo.LastWriteTime;
                        e.Attributes      = (long)fileInfo.Attributes;

                        if (!fileInfo.IsDirectory) {
                            e.Size          = fileInfo.Length;
                            e.AllocationSize = fileInfo.Length;
                        }
                    }
                }
                catch (Exception ex) {
                    e.ResultCode = ParseNativeError(ex);
                }
            });
        }

        /// <summary>
        /// Uses the IcyFileSystemInfo behind the file context, a StreamUnion for files or an
        /// IcyDirectoryInfo for directories as stored by OnCreateFile and OnOpenFile. A zero or
        /// unallocated context, or any other target, returns without changes and without an error
        /// code.
        /// </summary>
        private void OnSetFileAttributes(object sender, CbfsSetFileAttributesEventArgs e) {
            if (this.IsReadOnly) {
                e.ResultCode = ERROR_ACCESS_DENIED;
                return;
            }

            if (e.FileContext == IntPtr.Zero)
                return;

            var gc                    = GCHandle.FromIntPtr(e.FileContext);
            if (!gc.IsAllocated) {
                return;
            }

            IcyFileSystemInfo fileInfo = null;
            if (gc.Target is StreamUnion streamUnion) {
                fileInfo                = streamUnion.FileInfo;
            }
            else {
                if (gc.Target is IcyDirectoryInfo directoryInfo) {
                    fileInfo                = directoryInfo;
                }
            }

            if (null == fileInfo) return;

            this.RunImpersonatedIfRequired(() => {
                 try {                                        
                    // Attributes of 0 are left alone, and unchanged attributes skip the
                    // SetAtributes call.
                    if (e.Attributes != 0 && (int)fileInfo.Attributes != e.Attributes) {
                        fileInfo.Attributes = (System.IO.FileAttributes)e.Attributes;
                        fileInfo.SetAtributes();
                    }

                    // Timestamps are applied only to files; DateTime.MinValue marks a time that is
                    // skipped.
                    if (!fileInfo.IsDirectory) {
                        if (e.CreationTime != DateTime.MinValue && e.CreationTime != fileInfo.CreationTime) {
                            fileInfo.CreationTime = e.CreationTime;
                        }

                        if (e.LastAccessTime != DateTime.MinValue && e.LastAccessTime != fileInfo.LastAccessTime) {
                            fileInfo.LastAccessTime = e.LastAccessTime;
                        }

                        if (e.LastWriteTime != DateTime.MinValue && e.LastWriteTime != fileInfo.LastWriteTime) {
                            fileInfo.LastWriteTime = e.LastWriteTime;
                        }                        

                        // SetFileTimes runs when any time was supplied, even if every supplied
                        // value equalled the current one.
                        if (e.CreationTime != DateTime.MinValue || e.LastWriteTime != DateTime.MinValue ||
                            e.LastAccessTime != DateTime.MinValue) {
                            fileInfo.SetFileTimes();
                        }
                    }
                }
                catch (Exception x) {
                    e.ResultCode = ParseNativeError(x);
                }
            });
        }

        /// <summary>
        /// Answers only for contexts whose handle target is an IcyDirectoryInfo; any other context
        /// returns without setting IsEmpty or ResultCode.
        /// </summary>
        protected virtual void OnIsDirectoryEmpty(object sender, CbfsIsDirectoryEmptyEventArgs e) {
            if (e.DirectoryContext == IntPtr.Zero) return;                               

            var gc             = GCHandle.FromIntPtr(e.DirectoryContext);
            if (!gc.IsAllocated) {
                return;
            }

            var target          = gc.Target;           
            if (!(target is IcyDirectoryInfo directoryInfo)) return;           

            this.RunImpersonatedIfRequired(() => {
                try {
                    e.IsEmpty = directoryInfo.IsEmpty;
                }
                catch (Exception x) {
                    e.ResultCode = ParseNativeError(x);
                }
            });
        }

        /// <summary>
        /// Frees the enumeration handle before calling Close; the local enumerationContext
        /// reference keeps the object reachable for that call. Handles whose target is not an
        /// IEnumerationContext are not freed here.
        /// </summary>
        protected virtual void OnCloseDirectoryEnumeration(object sender,
                                                           CbfsCloseDirectoryEnumerationEventArgs e) {
            if (e.EnumerationContext == IntPtr.Zero)
                return;

            var gc             = GCHandle.FromIntPtr(e.EnumerationContext);
            if (!gc.IsAllocated) {
                return;
            }

            var target          = gc.Target;           
            if (!(target is IEnumerationContext enumerationContext)) return;
            gc.Free();

            this.RunImpersonatedIfRequired(() => {
                try {
                    enumerationContext.Close();
                }
                catch (Exception x) {
                    e.ResultCode = ParseNativeError(x);
                }
            });
        }        

        /// <summary>
        /// Changes the stream length to the requested allocation and charges the sector difference
        /// to FreeSectors. Integer division means a 1000-byte file growing to 4096 bytes needs
        /// 4096/512 - 1000/512 = 8 - 1 = 7 sectors; shrinking gives a negative count that adds
        /// sectors back.
        /// </summary>
        protected virtual void OnSetAllocationSize(object sender, CbfsSetAllocationSizeEventArgs e) {    
            if (this.IsReadOnly) {
                e.ResultCode = ERROR_ACCESS_DENIED;
                return;
            }                  
                          
            if (!TryGetStream(e.FileContext, out var stream)) return;                
            
            this.RunImpersonatedIfRequired(() => {
                try {
                    var sectorsNeeded = e.AllocationSize/SectorSize-(stream.Length/SectorSize);
                    if (this.FreeSectors < sectorsNeeded) {
                        e.ResultCode = ERROR_NO_SPACE;                        
                        // This return leaves only the lambda; the stream length and FreeSectors
                        // stay as they were.
                        return;
                    }                    
                    stream.SetLength(e.AllocationSize);
                    // Subtracting after SetLength succeeds means a failed resize leaves
                    // FreeSectors untouched.
                    this.FreeSectors -= sectorsNeeded;
                }
                catch (Exception x) {
                    e.ResultCode = this.ParseNativeError(x);
                }    
            });
        }

        /// <summary>
        /// Sets the exact length of the stream; unlike OnSetAllocationSize it does not check or
        /// change FreeSectors.
        /// </summary>
        protected virtual void OnSetFileSize(object sender, CbfsSetFileSizeEventArgs e) {
            if (this.IsReadOnly) {
                e.ResultCode = ERROR_ACCESS_DENIED;                
                return;
            }            
            if (!TryGetStream(e.FileContext, out Stream stream)) return;

            this.RunImpersonatedIfRequired(() => {                        
                    try {
                    stream.SetLength(e.Size);
                    }
                    catch (Exception ex) {
                        e.ResultCode = ParseNativeError(ex);
                    }
            });
        }

        protected virtual void OnCanFileBeDeleted(object sender, CbfsCanFileBeDeletedEventArgs e) {
            // The answer depends only on the read-only flag, not on the file itself.
            e.CanBeDeleted = !this.IsReadOnly;
        }

        /// <summary>
        /// Moves a file or directory to the path built from the new name under Root. For files the
        /// info is fetched again with the extra false argument before MoveTo is called.
        /// </summary>
        protected virtual void OnRenameOrMoveFile(object sender, CbfsRenameOrMoveFileEventArgs e) {
            if (this.IsReadOnly) {
                e.ResultCode = ERROR_ACCESS_DENIED;                
                return;
            }

            this.RunImpersonatedIfRequired(() => {                                      
                    try {
                    var targetDirectory           = this.Root.GetChildPath(e.NewFileName);
                    IcyFileInfo info              = this.Root.GetChildFileInfo(e.FileName);

                        if (!info.IsDirectory) {
                        info                      = this.Root.GetChildFileInfo(e.FileName, false);
                    }

                    info.MoveTo(targetDirectory);
                }
                catch (Exception ex) {
                    e.ResultCode = ParseNativeError(ex);
                }
            });
        }

        /// <summary>
        /// Refused on a read-only drive. A directory attribute creates the directory and stores its
        /// IcyDirectoryInfo in the context; otherwise the file is opened with FileMode.Create,
        /// which truncates an existing file, and a StreamUnion holding the file info and a
        /// BufferedStream is stored. Every handle allocated here is released in OnCloseFile.
        /// </summary>
        protected virtual void OnCreateFile(object sender, CbfsCreateFileEventArgs e) {
            if (this.IsReadOnly) {
                e.ResultCode = ERROR_ACCESS_DENIED;                
                return;
            }

            this.RunImpersonatedIfRequired(() => {                                      
                try {

                    if (this.IsDirectoryAttribute(e.Attributes)) {
                IcyDirectoryInfo directoryInfo = this.Root.GetChildDirectoryInfo(e.FileName, false);                        
                        directoryInfo.Create();
                        
                        e.FileContext              = (IntPtr)GCHandle.Alloc(directoryInfo);
                    }
                    else {
                IcyFileInfo fileInfo          = this.Root.GetChildFileInfo(e.FileName, false);
                    
                FileAccess access         = this.GetFileAccessFlags();
                        
                // Read, Write and Delete sharing let other opens of the same file go through while
                // this stream is open.
                BufferedStream stream     = new BufferedStream(fileInfo.Open(FileMode.Create,
                                                                         access,
                                                                         FileShare.Read |
                                                                         FileShare.Write |
                                                                         FileShare.Delete, this.FileCreateBufferSize, FileOptions.None));
                StreamUnion streamUnion   = new StreamUnion(fileInfo, stream);

                        e.FileContext             = (IntPtr)GCHandle.Alloc(streamUnion);
                    }
                }
                catch (Exception ex) {
                    e.ResultCode = ParseNativeError(ex);
                }
            });
        }

        /// <summary>
        /// On a read-only drive only opens whose access mask lacks the write bit get through. Files
        /// get a BufferedStream in a StreamUnion; directories get their IcyDirectoryInfo. Either
        /// way the object sits behind a GCHandle in FileContext until OnCloseFile.
        /// </summary>
        protected virtual void OnOpenFile(object sender, CbfsOpenFileEventArgs e) {
            if (this.IsReadOnly && IsWriteAccess(e.DesiredAccess)) {
                e.ResultCode = ERROR_ACCESS_DENIED;
                return;
            }

            this.RunImpersonatedIfRequired(() => {                                      
                try {
                    if (!this.IsDirectoryAttribute(e.Attributes)) {
                 IcyFileInfo fileInfo      = this.Root.GetChildFileInfo(e.FileName, false);
             
                 FileAccess access         = this.GetFileAccessFlags();

                        // A read-only attribute removes Write from the access flags: ReadWrite
                        // becomes Read.
                        if ((e.Attributes & FILE_ATTRIBUTE_READONLY) == FILE_ATTRIBUTE_READONLY) {
                            access                    &= ~FileAccess.Write;
                 }

                 BufferedStream stream     = new BufferedStream(fileInfo.Open(FileMode.Open, access,
                                                                         FileShare.Read | FileShare.Write |
                                                                         FileShare.Delete, this.FileOpenBufferSize, FileOptions.None));
                 StreamUnion streamUnion   = new StreamUnion(fileInfo, stream);

                        e.FileContext             = (IntPtr)GCHandle.Alloc(streamUnion);
                    }
                    else {
                 IcyDirectoryInfo directoryInfo       = this.Root.GetChildDirectoryInfo(e.FileName);                
                        e.FileContext = (IntPtr)GCHandle.Alloc(directoryInfo);
                    }
                }
                catch (Exception ex) {
                    e.ResultCode = ParseNativeError(ex);
                }
            });
        }

        /// <summary>
        /// Releases what OnCreateFile or OnOpenFile stored in the context. Directory handles are
        /// freed only when the directory is not pending deletion; for files the same condition is
        /// passed to TryGetStream as freeGcHandle, which frees the handle before the stream is
        /// closed.
        /// </summary>
        protected virtual void OnCloseFile(object sender, CbfsCloseFileEventArgs e) {            
            if (e.FileContext == IntPtr.Zero) return;

            var gc             = GCHandle.FromIntPtr(e.FileContext);
            if (!gc.IsAllocated) {
                return;
            }
                       
            if (gc.Target is IcyDirectoryInfo) {
                if (!e.PendingDeletion)
                    gc.Free();
                return;
            }

            if (!TryGetStream(e.FileContext, out Stream stream, !e.PendingDeletion)) return;   
            
            try {               
                this.RunImpersonatedIfRequired(() => {
                    // Closing the BufferedStream flushes its buffered bytes to the underlying file
                    // stream and closes that stream.
                    stream.Close();
                    stream.Dispose();
                });
            }
            catch (Exception x) {
                e.ResultCode = this.ParseNativeError(x);
            }
        }

        /// <summary>
        /// Reads into the buffer the system supplies, at the requested position. A handle that
        /// holds no stream returns without data and without an error code; other failures are
        /// traced and mapped through ParseNativeError.
        /// </summary>
        private void OnReadFile(object sender, CbfsReadFileEventArgs e) {
            if (!TryGetStream(e.FileContext, out Stream stream)) return;

            try {
                this.RunImpersonatedIfRequired(() => {
                    unsafe {
                    // Seeking only when the position differs lets sequential reads continue
                    // without a seek.
                    if (stream.Position != e.Position)
                    {
                        stream.Seek(e.Position, SeekOrigin.Begin);
                    }

                        // Caps the request at int.MaxValue bytes so it fits the Span length; the
                        // native buffer is wrapped in place with no extra copy.
                        int readBytes = GetMaxIntValue(e.BytesToRead);
                        Span<byte> spanToRead = new Span<byte>(e.Buffer.ToPointer(), readBytes);
                        var read = stream.Read(spanToRead);
                        // Reports the count actually read, which can be smaller than requested
                        // near the end of the file.
                        e.BytesRead = read;
                    }
                });
            }
            catch (Exception ex) {
                TraceErrorMessage(ex.Message);
                e.ResultCode = ParseNativeError(ex);
            }
        }

        /// <summary>
        /// Writes from the supplied buffer at the requested position, seeking only when the stream
        /// is elsewhere. A handle without a stream returns without an error code; failures are
        /// traced and mapped through ParseNativeError.
        /// </summary>
        protected virtual void OnWriteFile(object sender, CbfsWriteFileEventArgs e) {            
            if (!TryGetStream(e.FileContext, out Stream stream)) return;
            try {
                this.RunImpersonatedIfRequired(() => {
                    unsafe {
                        if (stream.Position != e.Position) {
                            stream.Seek(e.Position, SeekOrigin.Begin);
                        }
                        int writeBytes              = GetMaxIntValue(e.BytesToWrite);
                        ReadOnlySpan<byte> bufferSpan = new ReadOnlySpan<byte>(e.Buffer.ToPointer(), writeBytes);
                        stream.Write(bufferSpan);
                        // The full count is reported because Stream.Write either writes every byte
                        // or throws.
                        e.BytesWritten              = writeBytes;
                    }
                });
            }
            catch (Exception ex) {
                TraceErrorMessage(ex.Message);
                e.ResultCode = this.ParseNativeError(ex);
            }
        }

        /// <summary>
        /// Clamps a byte count to int range: 3000000000 becomes 2147483647, while 4096 passes
        /// through unchanged.
        /// </summary>
        private int GetMaxIntValue(long longValue) {
            return (int)Math.Min(longValue, INT_MAX_VALUE_LONG);
        }

        /// <summary>
        /// Tests only the directory bit: attributes 0x30 (directory plus archive) give true, 0x20
        /// gives false.
        /// </summary>
        protected bool IsDirectoryAttribute(int attributes) {
            return (DIRECTORY_ATTRIBUTE & attributes) == DIRECTORY_ATTRIBUTE;
        }

        /// <summary>
        /// Tests only the write-data bit: a mask of 0x3 gives true, 0x1 gives false.
        /// </summary>
        protected bool IsWriteAccess(int desiredAccess) {
            return (desiredAccess & FILE_WRITE_ACCESS) == FILE_WRITE_ACCESS;
        }

        /// <summary>
        /// Takes the innermost exception; if it is a Win32Exception its native code becomes the
        /// ResultCode, and any other exception yields 0.
        /// </summary>
        protected int ParseNativeError(Exception ex) {
            if (ex.GetBaseException() is Win32Exception e)
                return e.NativeErrorCode;
            return 0;
        }

        /// <summary>
        /// Raises Error and traces any exception thrown by a handler, so a failing subscriber
        /// cannot escape from this call.
        /// </summary>
        protected void RaiseErrorEvent(Exception ex) {
            try {
                Error?.Invoke(this, new ExceptionEventArgs(ex));
            }
            catch (Exception x) {
                Trace.WriteLine($"VFS Exception Handler exception thrown {x}");
            }
        }

        /// <summary>
        /// Recovers the stream from a StreamUnion context. A zero context returns false without
        /// touching a handle. When freeGcHandle is true, the finally block frees the handle whether
        /// the target was a StreamUnion or not, and the stream reference is already copied into the
        /// out parameter by then.
        /// </summary>
        protected virtual bool TryGetStream(IntPtr context, out Stream stream, bool freeGcHandle = false) {
            stream = null;

            if (context == IntPtr.Zero) {
                return false;
            }

            GCHandle gc = GCHandle.FromIntPtr(context);

            try {
                if (gc.Target is StreamUnion gcTarget) {
                    stream = gcTarget.Stream;
                return stream != null;
            }

                // default
                return false;
            }
            catch {
                throw;
            }
            finally {
                if (freeGcHandle) {
                    gc.Free();
                }
            }
        }

        /// <summary>
        /// Mounts with the timeout held in MountMediaTimeout.
        /// </summary>
        public override void Mount() {
            this.MountMedia(MountMediaTimeout);
        }

        /// <summary>
        /// Throws if the drive is already mounted; IsMounted becomes true only after
        /// FileSystem.MountMedia returns without throwing.
        /// </summary>
        public virtual void MountMedia(int timeout) {
            if (IsMounted) {
                throw new ArgumentException("Drive is already mounted.");
            }
            this.FileSystem.MountMedia(timeout);
            IsMounted = true;
        }

        /// <summary>
        /// Removes every mounting point before unmounting the media, then clears IsMounted.
        /// </summary>
        public override void Unmount(bool force) {
            int mountingPointsCount = this.FileSystem.MountingPoints.Count;

            if (mountingPointsCount > 0) {
                // Removes from the highest index down, so later indexes never shift: with three
                // points the indexes used are 2, 1, 0.
                foreach (int index in Enumerable.Range(0, mountingPointsCount)) {
                    this.FileSystem.RemoveMountingPoint(mountingPointsCount - 1 - index, null, 0, 0);
                }
            }

            // The force flag is passed straight to UnmountMedia; IsMounted is cleared only if that
            // call does not throw.
            FileSystem.UnmountMedia(force);
            IsMounted = false;
        }

        /// <summary>
        /// Null, empty or whitespace mount points throw; the mounting point is added with flags 0.
        /// </summary>
        public void AddMountPoint(string mountPoint) {
            if (string.IsNullOrWhiteSpace(mountPoint)) throw new ArgumentNullException(nameof(mountPoint));
            FileSystem.AddMountingPoint(mountPoint, 0, 0);
        }

        /// <summary>
        /// Same check as the single-argument overload, but the caller's flags are passed through.
        /// </summary>
        public void AddMountPoint(string mountPoint, int flags) {
            if (string.IsNullOrWhiteSpace(mountPoint)) throw new ArgumentNullException(nameof(mountPoint));
            FileSystem.AddMountingPoint(mountPoint, flags, 0);
        }

        /// <summary>
        /// Trace output for read and write failures, which carry only an exception message.
        /// </summary>
        private void TraceErrorMessage(string message) {
            Trace.WriteLine("VirtualDrive error " + message);
        }

        /// <summary>
        /// Trace output for errors reported by the Cbfs OnError event, including the numeric error
        /// code.
        /// </summary>
        private void TraceErrorMessage(string message, int errorCode) {
            Trace.WriteLine($"{"VirtualDrive"} error {message}, error code {errorCode}");
        }
    }
}
