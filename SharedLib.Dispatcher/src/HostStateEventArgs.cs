namespace SharedLib
{
    using System;

    /// <summary>
    /// Arguments of the host events a client program reports (CommandType.HostEvent, ClientEventTypes at
    /// parameter 0, these at parameter 1).
    /// </summary>
    [Serializable]
    public class SecurityStateArgs : EventArgs
    {
        public bool IsEnabled { get; set; }
    }

    [Serializable]
    public class LockStateEventArgs : EventArgs
    {
        public bool IsLocked { get; set; }
    }

    [Serializable]
    public class OutOfOrderStateEventArgs : EventArgs
    {
        public bool IsOutOfOrder { get; set; }
    }

    [Serializable]
    public class MaintenanceEventArgs : EventArgs
    {
        public bool IsEnabled { get; set; }
    }
}
