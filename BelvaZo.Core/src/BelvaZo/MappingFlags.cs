namespace BelvaZo
{
    /// <summary>
    /// Options of a mapping, stored as one number.
    /// </summary>
    [Flags]
    public enum MappingFlags
    {
        DirectAccess = 1,
        ReadOnly = 2,
        UseCredentials = 4,
        Unmount = 8,
        AccessReadOnly = 16,
    }
}
