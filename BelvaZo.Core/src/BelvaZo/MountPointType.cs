namespace BelvaZo
{
    /// <summary>
    /// How a mapping appears on a host; a mounting one is served as a share from its source.
    /// </summary>
    [Flags]
    public enum MountPointType
    {
        Mounting = 1,
    }
}
