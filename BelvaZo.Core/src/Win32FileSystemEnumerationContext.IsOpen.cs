namespace BelvaZo.Core
{
    public partial class Win32FileSystemEnumerationContext
    {
        /// <summary>
        /// Open from a successful FindFirst until Close zeroes the handle.
        /// </summary>
        public override bool IsOpen => SearchHandle != IntPtr.Zero;
    }
}
