namespace BelvaZo.VFS
{
    /// <summary>
    /// A folder shown to this machine as a drive.
    /// </summary>
    public interface IcyMapping
    {
        bool IsMounted { get; }

        void Mount();

        void Unmount(bool force);
    }

    /// <summary>
    /// Kind of storage the driver creates for a drive.
    /// </summary>
    public enum StorageType
    {
        VolumeHost,
    }

    /// <summary>
    /// An open file of the drive: its info and its stream.
    /// </summary>
    public class StreamUnion : BelvaZo.Core.FileInfoUnion<System.IO.Stream>
    {
        public StreamUnion(BelvaZo.Core.IcyFileInfo fileInfo, System.IO.Stream stream) : base(fileInfo, stream)
        {
        }
    }
}
