namespace SharedLib
{
    using System;

    /// <summary>
    /// State of a host.
    /// </summary>
    [Flags]
    public enum HostState
    {
        None = 0,
        Locked = 1,
        OutOfOrder = 2,
        DELETED = 4,
        Assigned = 8,
        Online = 16,
        PhoneActive = 32,
        Ready = 64,
        DeviceMapping = 128,
        Disabled = 256,
        OutOfService = OutOfOrder,
    }

    /// <summary>
    /// Connection state of a host.
    /// </summary>
    public enum HostConnectionStatus
    {
        Offline,
        Online,
    }

    /// <summary>
    /// Connection state of a host endpoint.
    /// </summary>
    public enum EndpointState
    {
        Disconnected,
        Connected,
    }

    /// <summary>
    /// State of a device.
    /// </summary>
    public enum DeviceState
    {
        Disconnected,
        PendingMapping,
        UnMaped,
    }

    /// <summary>
    /// Status of a device.
    /// </summary>
    public enum DeviceStatus
    {
        Disconnected,
    }

    /// <summary>
    /// Kind of a device message.
    /// </summary>
    public enum DeviceMessageType
    {
        Read,
    }

    /// <summary>
    /// Kind of a host event.
    /// </summary>
    public enum HostEventType
    {
        Added,
        HostRemoved,
        HostUndeleted,
        HostDataModified,
        HostHidden,
        HostShown,
        Connected,
        HostDisconnected,
        InitComplete,
        HostConnected = Connected,
        NodeConnected = Connected,
    }
}
