namespace SharedLib
{
    /// <summary>
    /// Program a module belongs to.
    /// </summary>
    public enum ModuleEnum
    {
        UNKNOWN,
        Gizmo,
        Service,
        Управление,
    }

    /// <summary>
    /// Database server kind; 0 is MySQL/MariaDB (port 3306), the others default to port 1433.
    /// </summary>
    public enum DatabaseType
    {
        MySQL,
        MSSQL,
        Oracle,
    }

    /// <summary>
    /// Kind of an entity change.
    /// </summary>
    public enum EntityEventType
    {
        ItemAdded,
        ItemModified,
        ItemRemoved,
    }
}
