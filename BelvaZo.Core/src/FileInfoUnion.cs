/*
 * Pairs a file's info object with a stream opened for it; both are required at construction, and
 * only derived classes can replace either afterwards.
 */
using System.IO;

namespace BelvaZo.Core
{

    /// <summary>
    /// provides algebratic pattern
    /// </summary>
    public class FileInfoUnion<T> where T : Stream
    {

        public FileInfoUnion(IcyFileInfo fileInfo, T fileStream)
        {
            FileInfo = fileInfo ?? throw new System.ArgumentNullException(nameof(fileInfo));
            Stream = fileStream ?? throw new System.ArgumentNullException(nameof(fileStream));
        }

        public IcyFileInfo FileInfo { get; protected set; }
        public T Stream { get; protected set; }
    }
}
