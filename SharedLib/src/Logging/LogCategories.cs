namespace SharedLib
{
    /// <summary>
    /// Category of a log message. The upper-case names are other names of the same categories.
    /// </summary>
    public enum LogCategories
    {
        Generic,
        General,
        System,
        Service,
        Configuration,
        Network,
        Host,
        User,
        Transaction,
        Operation,
        Update,
        Plugins,
        Secure,
        File,
        Share,
        Drivers,
        License,
        Subscription,
        Webserver,
        SHEDULERS,
        Management,
        Support,
        DEFAULT = Generic,
        VALUE = Generic,
        SERVICE = Service,
    }

    /// <summary>
    /// Severity of a log message.
    /// </summary>
    public enum EventTypes
    {
        Information,
        Warning,
        Error,
        Event,
    }
}
