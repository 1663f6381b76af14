namespace BelvaZo
{
    /// <summary>
    /// What a file comparison looks at, and which differences it found. The information names
    /// (Length, Timestamps, Attributes) share the values of the differences they produce, so one
    /// level serves both as the comparison request and as the copy mode.
    /// </summary>
    [Flags]
    public enum FileInfoLevel
    {
        Name = 1,
        FullName = 2,
        Exists = 4,
        FileSize = 8,
        Length = FileSize,
        DifferentCreationTime = 16,
        DifferentAccessTime = 32,
        DifferentModificationTime = 64,
        DifferentDateOrTime = DifferentCreationTime | DifferentAccessTime | DifferentModificationTime,
        Timestamps = DifferentDateOrTime,
        DifferentAttributes = 128,
        Attributes = DifferentAttributes,
        ContentsEqual = 256,
        /// <summary>
        /// Entries of the destination that the source lacks are reported, so a mirror removes them.
        /// </summary>
        DeleteExtra = 512,
    }
}
