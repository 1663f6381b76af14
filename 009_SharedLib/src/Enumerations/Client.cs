namespace SharedLib
{
    using System;

    /// <summary>
    /// Activation of a client task.
    /// </summary>
    public enum ActivationType
    {
        None,
    }

    /// <summary>
    /// User folders redirected to the personal storage.
    /// </summary>
    [Flags]
    public enum KnownFolderTypes
    {
        All = -1,
    }

    /// <summary>
    /// How free disk space is allocated on a host.
    /// </summary>
    public enum FreeSpaceAllocations
    {
    }

    /// <summary>
    /// How a host warns about time left.
    /// </summary>
    public enum TimeLeftWarningType
    {
    }

    /// <summary>
    /// How a new registration is verified.
    /// </summary>
    public enum RegistrationVerificationMethod
    {
        None,
        Credentials,
    }

    /// <summary>
    /// How a user recovers a password.
    /// </summary>
    public enum UserRecoveryMethod
    {
        None,
        Mobile,
        Email,
    }

    /// <summary>
    /// What a host does after logout.
    /// </summary>
    public enum LogoutAction
    {
        None,
    }

    /// <summary>
    /// A time-left notification shown on a host.
    /// </summary>
    [Serializable]
    public class TimeNotification
    {
    }
}
