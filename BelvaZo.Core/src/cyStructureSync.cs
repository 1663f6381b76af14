using System;
using System.Linq;
using BelvaZo;
using CoreLib;
using CoreLib.Threading;

namespace BelvaZo.Core
{
    /// <summary>
    ///     Runs a file system structure synchronization
    /// </summary>
    public class cyStructureSync : cySyncBase
    {
        /// <summary>
        /// Copies a whole cyStructure: first all folders, then all files, so every file's parent
        /// folder exists before it is written.
        /// </summary>
        private long total;
        private cyStructure sourceStructure;

        /// <summary>Creates a new instance of the <see cref="cyStructureSync" /> class.</summary>
        public cyStructureSync()
        {
        }

        /// <summary>Gets the total number of bytes of the source structure</summary>
        public long Total
        {
            get => total;
            protected set => SetProperty(ref total, value);
        }

        /// <summary>
        ///     Gets or sets the source file system structure which items are supposed to get
        ///     synchronized
        /// </summary>
        public cyStructure SourceStructure
        {
            get => sourceStructure;
            protected set => SetProperty(ref sourceStructure, value);
        }


        /// <summary>
        ///     Synchronizes the contents and attributes of the specified file system structure to the
        ///     specifeid directory
        /// </summary>
        /// <param name="source">The file system structure representing the source</param>
        /// <param name="destination">The destionation of the synchronization</param>
        /// <param name="substractSource">
        ///     When set to true the synchronized items get removed from the source
        ///     structure
        /// </param>
        /// <param name="abortHandle">Specifies a abort handle to cancel the operation</param>
        /// <exception cref="ArgumentNullException"></exception>
        public void Sync(cyStructure source, IcyDirectoryInfo destination, bool substractSource,
                         IAbortHandle abortHandle)
        {
            if (destination is null)
                throw new ArgumentNullException(nameof(destination), "Destination may not be null");
            if (abortHandle is null)
                throw new ArgumentNullException(nameof(abortHandle), "Abort Handle may not be null");

            SourceStructure = source ?? throw new ArgumentNullException(nameof(source), "Source Structure may not be null");
            // Total is the structure's full size, taken from TotalSize for progress display.
            Total = source.TotalSize;

            if (!((IcyFileSystemInfo)destination).Exists)
                destination.Create();

            var directories = source.GetDirectories();

            foreach (var srcDir in directories)
            {
                // abortHandle cannot be null here; it was checked above.
                if (abortHandle != null && abortHandle.IsAborted) return;

                CurrentFile = srcDir;

                // An item that was listed but has since vanished stops the whole run instead of
                // being skipped.
                if (!((IcyFileSystemInfo)srcDir).Exists)
                    throw new System.IO.DirectoryNotFoundException(((IcyFileSystemInfo)srcDir).FullName);

                var dstDir = destination.GetChildDirectoryInfo(((IcyFileSystemInfo)srcDir).RelativePath);
                if (!((IcyFileSystemInfo)dstDir).Exists)
                    dstDir.Create();

                // Folder attributes are copied as soon as the folder exists, before any files are
                // written into it.
                cyFile.CopyAttributes(srcDir, dstDir);
                if (substractSource)
                    source.Remove(srcDir);
            }

            var files = source.GetFiles();

            foreach (var srcFile in files)
            {
                if (abortHandle != null && abortHandle.IsAborted) return;

                CurrentFile = srcFile;

                if (!((IcyFileSystemInfo)srcFile).Exists)
                    throw new System.IO.FileNotFoundException(((IcyFileSystemInfo)srcFile).FullName);

                var dstFile = destination.GetChildFileInfo(((IcyFileSystemInfo)srcFile).RelativePath);

                // Null means copy the whole file; with a hash table only the listed offsets are
                // copied in blocks of HashSize.
                long[] hashOffsets = null;
                var hashSize = source.HashSize;
                var hashId = ((IcyFileSystemInfo)srcFile).Id;
                if (source.IsHashTablePresent(hashId))
                {
                    hashOffsets = source.HashTable[hashId].Keys.ToArray();
                }

                // RetryCount is the total number of attempts, with at least one: for example
                // RetryCount 3 gives remainingRetries 2, 1, 0.
                for (var remainingRetries = RetryCount > 0 ? RetryCount - 1 : 0; remainingRetries >= 0; remainingRetries--)
                {
                    var success = false;
                    try
                    {
                        SyncFile(srcFile, dstFile, hashOffsets, hashSize, abortHandle);
                        success = true;
                    }
                    catch (FileSyncException ex)
                    {
                        // Only FileSyncException is retried; it is reported only once the last
                        // attempt has failed.
                        if (remainingRetries <= 0)
                            RaiseOrThrow(ex);
                    }
                    catch (Exception ex)
                    {
                        // Any other exception is reported at once and is not retried.
                        remainingRetries = 0;
                        RaiseOrThrow(ex);
                    }

                    //Cancel or fail not retryable or possible to resume
                    if ((abortHandle.IsAborted
                        || remainingRetries <= 0 && !success) && DeleteIncompleteFiles)
                    {
                        try
                        {
                            // The file info is refreshed so Exists reflects the disk after the
                            // failed write.
                            dstFile.GetFileInfo();
                            if (dstFile.Exists)
                                dstFile.Delete();
                        }
                        catch (Exception ex)
                        {
                            RaiseOrThrow(new FileSyncException("Could not delete incomplete file",
                                                                    FileSyncOperation.CleanUp, srcFile,
                                                                    destination, ex));
                        }
                    }

                    if (success || remainingRetries <= 0) break;

                    // The wait between attempts ends early on abort, and the file is then given
                    // up.
                    if (AbortHandle.AbortWait(RetryWait, 500, abortHandle))
                        break;
                }

                // Runs for failed files too when errors are resumed, so the source structure
                // shrinks either way.
                if (substractSource)
                    source.Remove(srcFile);
            }
        }
    }
}
