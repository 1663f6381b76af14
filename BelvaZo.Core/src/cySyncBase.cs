/*
 * Copies one source file into a destination file, either wholesale or only at listed block
 * offsets, and tracks the run through observable properties and events. SyncFile follows a fixed
 * sequence: open source, open destination, resize, copy, close both, then copy attributes. A
 * failure in any step is wrapped in a FileSyncException tagged with that step. SyncStreams does
 * the byte copy, updating CurrentOffset and TotalWritten and stopping early on abort. Depending on
 * ResumeOnFileErrors, RaiseOrThrow either reports errors through the Error event and continues, or
 * lets them escape.
 */
using System;
using System.IO;
using System.Threading;
using SharedLib;
using CoreLib.Threading;

namespace BelvaZo.Core
{
    public abstract class cySyncBase : PropertyChangedBase, IcySync
    {
        public event EventHandler<FileChangedEventArgs> FileChanged;
        public event EventHandler<CoreLib.ExceptionEventArgs> Error;
        public event EventHandler<SyncProgressEventArgs> Progress;

        /// <summary>
        /// Both buffers default to 262144 bytes (256 KiB); the setters reject anything below 8192.
        /// </summary>
        private int readBufferSize = 256 * 1024;
        private int writeBufferSize = 256 * 1024;
        /// <summary>
        /// Read by cyStructureSync, where RetryCount n gives max(n,1) attempts: 0 or 1 yield a
        /// single try, and 3 yields three.
        /// </summary>
        private int retryCount;
        /// <summary>
        /// Delay handed to the abort-aware wait between retries in cyStructureSync.
        /// </summary>
        private int retryWait = 5000;

        private bool resumeOnFileErrors = true;

        protected IcyFileSystemInfo currentFile;
        private long currentOffset;
        private bool delteIncomplete = true;
        private long totalWritten;

        public bool DeleteIncompleteFiles
        {
            get => delteIncomplete;
            set => SetProperty(ref delteIncomplete, value);
        }

        public IcyFileSystemInfo CurrentFile
        {
            get => currentFile;
            protected set
            {
                var prev = currentFile;
                // FileChanged fires on every assignment with the new and old file, even when the
                // same file is set again.
                SetProperty(ref currentFile, value);
                RaiseFileChanged(value, prev);
            }
        }

        public int ReadBufferSize
        {
            get => readBufferSize;
            set
            {
                if (value < 8192) throw new ArgumentException("Buffer size cannot be smaller than 8192 bytes.", nameof(ReadBufferSize));
                SetProperty(ref readBufferSize, value);
            }
        }

        public int WriteBufferSize
        {
            get => writeBufferSize;
            set
            {
                if (value < 8192) throw new ArgumentException("Buffer size cannot be smaller than 8192 bytes.", nameof(WriteBufferSize));
                SetProperty(ref writeBufferSize, value);
            }
        }

        public long CurrentOffset
        {
            get => currentOffset;
            private set => SetProperty(ref currentOffset, value);
        }

        public long TotalWritten
        {
            get => totalWritten;
            protected set => SetProperty(ref totalWritten, value);
        }

        public int RetryCount
        {
            get => retryCount;
            set
            {
                if (value < 0) throw new ArgumentException("Retry Count must me be greater or equal to zero", nameof(RetryCount));
                SetProperty(ref retryCount, value);
            }
        }

        public int RetryWait
        {
            get => retryWait;
            set
            {
                if (value < 0) throw new ArgumentException("Retry wait may not be less than zero", nameof(RetryWait));
                SetProperty(ref retryWait, value);
            }
        }

        public bool ResumeOnFileErrors
        {
            get => resumeOnFileErrors;
            set => SetProperty(ref resumeOnFileErrors, value);
        }

        protected void RaiseFileChanged(IcyFileSystemInfo currentFile, IcyFileSystemInfo previousFile)
        {
            FileChanged?.Invoke(this, new FileChangedEventArgs(currentFile, previousFile));
        }

        protected void RaiseProgressEvent(SyncProgressEventArgs args)
        {
            if (args is null)
                throw new ArgumentNullException(nameof(args));
            Progress?.Invoke(this, args);
        }

        protected void RaiseErrorEvent(Exception ex)
        {
            if (ex is null)
                throw new ArgumentNullException(nameof(ex));

            Error?.Invoke(this, new CoreLib.ExceptionEventArgs(ex));
        }

        protected void AddWritten(int amount)
        {
            // Interlocked keeps concurrent additions from losing counts. The change notification
            // is raised explicitly because the field is written directly rather than through
            // SetProperty.
            Interlocked.Add(ref totalWritten, amount);
            RaisePropertyChanged(nameof(TotalWritten));
        }

        protected void RemoveWritten(int amount)
        {
            Interlocked.Add(ref totalWritten, amount * -1);
            RaisePropertyChanged(nameof(TotalWritten));
        }

        protected void ThrowFileSyncException(string message, FileSyncOperation operation, IcyFileInfo source, IcyFileInfo destination, Exception inner)
        {
            // Both infos are cast to IcyFileSystemInfo for the exception. This method always
            // throws, which is what stops each step sequence in SyncFile.
            var ex = new FileSyncException(message, operation, (IcyFileSystemInfo)source, (IcyFileSystemInfo)destination, inner);
            throw ex;
        }

        protected void RaiseOrThrow(Exception ex)
        {
            // With ResumeOnFileErrors off, the exception is rethrown to the caller; with it on,
            // only Error subscribers learn of it and execution continues.
            if (ResumeOnFileErrors)
            {
                RaiseErrorEvent(ex);
            }
            else
            {
                throw ex;
            }
        }

        protected virtual void SyncFile(IcyFileInfo sourceFile, IcyFileInfo destinationFile, long[] offsets, int blockSize, IAbortHandle abortHandle)
        {
            Stream sourceStream = null;
            Stream destinationStream = null;

            try
            {
                // The source is opened read-only with ReadWrite sharing, so the open does not fail
                // when another handle holds the file open for writing.
                sourceStream = sourceFile.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite,
                    ReadBufferSize, FileOptions.SequentialScan);
            }
            catch (Exception ex)
            {
                SafeCloseStreams(sourceStream, destinationStream);
                ThrowFileSyncException("Source file could not be opened", FileSyncOperation.SourceOpen,
                    sourceFile, destinationFile, ex);
            }

            try
            {
                // A read-only destination cannot be opened for writing, so the flag is cleared and
                // applied first. The source attributes are copied over at the end unless the run
                // was aborted.
                if (destinationFile.IsReadOnly)
                {
                    destinationFile.Attributes = destinationFile.Attributes & ~FileAttributes.ReadOnly;
                    destinationFile.SetAtributes();
                }
                // OpenOrCreate keeps existing bytes, which the offset path relies on because it
                // rewrites only the listed blocks. FileShare.None blocks other access during the
                // copy.
                destinationStream = destinationFile.Open(FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, WriteBufferSize, FileOptions.SequentialScan);
            }
            catch (Exception ex)
            {
                SafeCloseStreams(sourceStream, destinationStream);
                ThrowFileSyncException("Destination file could not be opened", FileSyncOperation.DestinationOpen,
                    sourceFile, destinationFile, ex);
            }

            try
            {
                // Resizing up front places every listed offset inside the destination and trims a
                // longer destination down to the source length.
                if (sourceFile.Length != destinationFile.Length)
                    destinationStream.SetLength(sourceFile.Length);
            }
            catch (Exception ex)
            {
                SafeCloseStreams(sourceStream, destinationStream);
                ThrowFileSyncException("Could not set destination file length", FileSyncOperation.DestinationResize,
                    sourceFile,
                    destinationFile, ex);
            }

            try
            {
                //Sync file contents
                SyncStreams(sourceStream, destinationStream, offsets, blockSize, abortHandle);
            }
            catch (Exception ex)
            {
                SafeCloseStreams(sourceStream, destinationStream);
                ThrowFileSyncException("Streams synchronization failed.", FileSyncOperation.StreamSync, sourceFile,
                    destinationFile, ex);
            }

            try
            {
                sourceStream?.Close();
            }
            catch (Exception ex)
            {
                ThrowFileSyncException("Source file stream could not be closed", FileSyncOperation.SourceClose,
                    sourceFile, destinationFile, ex);
            }

            try
            {
                destinationStream?.Close();
            }
            catch (Exception ex)
            {
                ThrowFileSyncException("Destination file stream could not be closed", FileSyncOperation.DestinationClose,
                    sourceFile, destinationFile, ex);
            }

            // An aborted copy returns from SyncStreams without an error, so the streams are still
            // closed above, but the attributes are left untouched.
            if (!abortHandle.IsAborted)
            {
                try
                {
                    //Set Attributes
                    cyFile.CopyAttributes(sourceFile, destinationFile);
                }
                catch (Exception ex)
                {
                    ThrowFileSyncException("Could not set destination file attributes", FileSyncOperation.AttributeSync,
                        sourceFile, destinationFile, ex);
                }
            }
        }

        protected void SafeCloseStreams(Stream sourceStream, Stream destinationStream)
        {
            // Each close is tried separately and failures go only to the Error event. A failing
            // source close therefore still lets the destination close, and the original error is
            // the one that gets thrown.
            try
            {
                sourceStream?.Close();
            }
            catch (Exception ex)
            {
                RaiseErrorEvent(new Exception("Source file stream could not be closed.", ex));
            }

            try
            {
                destinationStream?.Close();
            }
            catch (Exception ex)
            {
                RaiseErrorEvent(new Exception("Destination file stream could not be closed.", ex));
            }
        }

        protected void SyncStreams(Stream source, Stream destination, long[] offsets, int blockSize,
                                   IAbortHandle abortHandle)
        {
            if (source is null)
                throw new ArgumentNullException(nameof(source));
            if (destination is null)
                throw new ArgumentNullException(nameof(destination));

            if (offsets is not null)
            {
                foreach (var offset in offsets)
                {
                    var length = (long)source.Length;
                    var size = (long)blockSize;
                    var restLength = length;
                    // Both streams are positioned at the block start, and a fresh block-sized
                    // buffer is made for each offset. CurrentOffset reports the block start, not
                    // the progress inside it.
                    source.Seek(offset, SeekOrigin.Begin);
                    destination.Seek(offset, SeekOrigin.Begin);
                    CurrentOffset = offset;
                    var buffer = new byte[blockSize];

                    var read = source.Read(buffer, 0, buffer.Length);
                    // restLength counts what is missing from this block, not from the file. For
                    // example, with blockSize 4096, source length 10000 and offset 8192, the first
                    // read returns up to 1808 bytes, leaving 2288. The next read in the loop
                    // returns 0 at end of file and stops.
                    restLength = size - read;
                    destination.Write(buffer, 0, read);
                    AddWritten(read);
                    while (restLength > 0)
                    {
                        if (abortHandle != null && abortHandle.IsAborted) return;

                        // restLength is at most blockSize, so the cast to int fits and the read
                        // stays within the buffer.
                        read = source.Read(buffer, 0, (int)restLength);
                        if (read == 0) break;
                        restLength -= read;
                        destination.Write(buffer, 0, read);
                        AddWritten(read);
                    }
                }
            }
            else
            {
                source.Seek(0, SeekOrigin.Begin);
                destination.Seek(0, SeekOrigin.Begin);

                var length = (long)source.Length;
                var restLength = length;

                //Read Buffer initialisieren und den ersten Block schreiben
                var buffer = new byte[ReadBufferSize];
                var read = source.Read(buffer, 0, buffer.Length);
                destination.Write(buffer, 0, read);
                AddWritten(read);
                // For example, a 600 KiB source with the 256 KiB buffer copies 256, then 256, then
                // 88 KiB. restLength goes 344, 88, 0 KiB, and CurrentOffset ends at 600 KiB, the
                // bytes copied so far. An empty source writes nothing and skips the loop.
                restLength = length - read;
                CurrentOffset = length - restLength;

                while (restLength > 0)
                {
                    // Abort is checked before each further read, so a stop leaves the destination
                    // written only up to the current offset.
                    if (abortHandle != null && abortHandle.IsAborted) return;

                    read = source.Read(buffer, 0, buffer.Length);
                    // A zero read means end of stream, which ends the copy even if the source
                    // shrank below the length taken at the start.
                    if (read == 0) break;
                    restLength -= read;
                    destination.Write(buffer, 0, read);
                    AddWritten(read);
                    CurrentOffset = length - restLength;
                }
            }
        }
    }

}
