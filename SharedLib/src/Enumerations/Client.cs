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

    /// <summary>
    /// Characters a generated confirmation code is made of.
    /// </summary>
    public enum KeyGenerationCharacters
    {
        NumbersOnly,
    }

    /// <summary>
    /// Tax system the business works under.
    /// </summary>
    public enum GlobalTaxSystems
    {
        None,
        Ru54Fz,
    }

    /// <summary>
    /// Encryption of the SMTP connection.
    /// </summary>
    public enum SMTPSecurity
    {
        None,
        StartTLS,
        SSLTLS,
    }

    /// <summary>
    /// When a personal file is restored and stored on a host.
    /// </summary>
    [Flags]
    public enum PersonalFileActivationType
    {
    }

    /// <summary>
    /// Whether a fixed time order line is given as time or as money.
    /// </summary>
    public enum FixedTimeQuantityType
    {
        Time,
    }
}
