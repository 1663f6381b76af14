using System.IO;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace BelvaZo.Core
{
    /// <summary>
    /// A file opened on the far end of a dispatcher (see cyFile.Open with a dispatcher); the
    /// position is kept here and every read and write names it.
    /// </summary>
    public class cyRemoteFileStream : Stream
    {
        private readonly int handle;
        private readonly FileAccess access;
        /// <summary>
        /// The position is kept only here: Position and Seek never contact the far end, and no
        /// range is checked.
        /// </summary>
        private long position;
        private bool closed;

        public cyRemoteFileStream(int handle, FileAccess access, IMessageDispatcher dispatcher)
        {
            this.handle = handle;
            this.access = access;
            Dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        }

        public IMessageDispatcher Dispatcher { get; }

        public override bool CanRead => !closed && access.HasFlag(FileAccess.Read);

        public override bool CanWrite => !closed && access.HasFlag(FileAccess.Write);

        public override bool CanSeek => !closed;

        /// <summary>
        /// Every read of Length is a round trip to the far end.
        /// </summary>
        public override long Length => Convert.ToInt64(Run(FileOperations.GetFileLength, handle)[0]);

        public override long Position
        {
            get => position;
            set => position = value;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // The far end may return fewer bytes than count, and zero means end of file; the
            // position advances only by what arrived.
            var data = (byte[])Run(FileOperations.ReadFile, handle, position, count)[0];
            Array.Copy(data, 0, buffer, offset, data.Length);
            position += data.Length;
            return data.Length;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // The slice is copied because the remote call carries a whole array.
            var data = new byte[count];
            Array.Copy(buffer, offset, data, 0, count);
            Run(FileOperations.WriteFile, handle, position, data);
            position += count;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            // From the end, Length 1000 and offset -10 give position 990.
            position = origin switch
            {
                SeekOrigin.Begin => offset,
                SeekOrigin.Current => position + offset,
                _ => Length + offset,
            };
            return position;
        }

        public override void SetLength(long value) => Run(FileOperations.SetFileLength, handle, value);

        /// <summary>
        /// There is nothing to flush, because each Write has already been sent.
        /// </summary>
        public override void Flush()
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (!closed)
            {
                // Set before Close, so a second Dispose, or one after a failed Close, does not
                // close the handle again.
                closed = true;
                cyFile.Close(handle, Dispatcher);
            }
            base.Dispose(disposing);
        }

        private object[] Run(params object[] parameters) => cyDirectory.Run(Dispatcher, parameters);
    }
}
