namespace SharedLib.Commands
{
    using System;

    /// <summary>
    /// Kind of a dispatched command; selects the parser that handles it. Log is the name the log provider sends LogManagement commands under.
    /// </summary>
    public enum CommandType
    {
        ApplicationManagement,
        HostEvent,
        Manager,
        LogManagement,
        User,
        API,
        EntitySync,
        ManagerEvent,
        ClientEvent,
        SettingsManagement,
        Operation,
        Remote,
        OperationEnvironment,
        Log = LogManagement,
    }
}
