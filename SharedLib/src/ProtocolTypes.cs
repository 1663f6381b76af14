namespace SharedLib
{

    /// <summary>
    /// Operations of CommandType.LogManagement (parameter 0).
    /// </summary>
    public enum LogManagement
    {
        Add,
    }

    /// <summary>
    /// Host events sent with CommandType.HostEvent (parameter 0).
    /// </summary>
    public enum ClientEventTypes
    {
        OnSecurityStateChange,
        OnLockStateChange,
        OnOutOfOrderStateChange,
        OnMaintenanceModeChange,
    }

    /// <summary>
    /// Server to client notifications of CommandType.ClientEvent (parameter 0).
    /// </summary>
    public enum ServiceToClientOpType
    {
        Sync,
        UserBalance,
        ReservationChange,
        BufforedStatement,
        AssistanceRequestStatusChange,
    }

    /// <summary>
    /// Server to manager notifications of CommandType.ManagerEvent (parameter 0).
    /// </summary>
    public enum ServiceToManagerOpType
    {
        Balance,
        ManagerEvent,
    }

    /// <summary>
    /// Steps of a remote file enumeration.
    /// </summary>
    public enum ContextEnumerationTypes
    {
        FindFirst,
        FindNext,
        End,
    }

    /// <summary>
    /// Power state a manager sets on a host.
    /// </summary>
    public enum PowerStates
    {
    }

    /// <summary>
    /// Module state a manager sets on a host.
    /// </summary>
    public enum ModuleManagement
    {
    }

    /// <summary>
    /// Options of a user logout the manager requests.
    /// </summary>
    [System.Flags]
    public enum UserLogoutFlags
    {
        None = 0,
    }

    /// <summary>
    /// Sort direction of a filtered result.
    /// </summary>
    public enum FilterResultDirection
    {
        Asc,
        Desc,
    }
}
