namespace SharedLib
{
    using System;

    /// <summary>
    /// State of a user session.
    /// </summary>
    [Flags]
    public enum SessionState
    {
        None = 0,
        Active = 1,
        Ended = 2,
        Pending = 4,
        Grace = 8,
        Paused = 16,
        Moved = 32,
        UserEnded = 64,
        UserEndedOnGrace = 128,
        Interactive = 256,
        Locked = 512,
        Maintenance = 1024,
        Ending = 2048,
        Canceled = 4096,
        Expired = 8192,
        Shutdown = 16384,
        IsGuestSession = 32768,
        Closed = 65536,
        ACTIVE = Active,
        Open = Active,
        InSession = Active,
        AccountLoggedIn = Active,
        STARTED = Active,
        InProgress = Active,
        Logout = Ended,
        Suspended = Ended,
        Hold = Moved,
        PendingStart = Pending,
        Starting = Pending,
        HostQueued = Pending,
        RESERVED = Pending,
        WaitingGrace = Grace,
        Terminating = Ending,
        Interrupted = Canceled,
        Invalid = Canceled,
    }

    /// <summary>
    /// Kind of a session.
    /// </summary>
    [Flags]
    public enum SessionType
    {
        Active = 0,
        INDIVIDUAL = 1,
    }

    public static class SessionTypeExtensions
    {
        /// <summary>
        /// Returns the type with <paramref name="flag"/> set.
        /// </summary>
        public static SessionType AddFlag(this SessionType type, SessionType flag) => type | flag;
    }

    /// <summary>
    /// Login state of a user at a host.
    /// </summary>
    public enum LoginState
    {
        NotLoggedIn,
        Login,
        Logout,
        Online,
        Offline,
        OK,
    }

    /// <summary>
    /// What started or ended a user session.
    /// </summary>
    public enum UserSessionActionSource
    {
        Client,
        Manager,
        ServiceTimer,
        Shell,
        User,
        Slot,
        Card,
        Other,
        Shutdown,
        OperatorPanel,
        CardReader = Card,
    }

    /// <summary>
    /// Credit state of a user.
    /// </summary>
    public enum UserState
    {
        NotCredited,
        AutoCredited,
        ManuallyCredited,
    }

    /// <summary>
    /// User information fields.
    /// </summary>
    [Flags]
    public enum UserInfoTypes
    {
        None = 0,
        FirstName = 1,
        LastName = 2,
        BirthDate = 4,
        Address = 8,
        City = 16,
        PostCode = 32,
        State = 64,
        Country = 128,
        Email = 256,
        Phone = 512,
        Mobile = 1024,
        Sex = 2048,
        Password = 4096,
        SetPassword = Password,
        NewPassword = Password,
    }

    /// <summary>
    /// Options of a user group.
    /// </summary>
    [Flags]
    public enum UserGroupOptionType
    {
        None = 0,
        CannotChangeSelf = 1,
        EnablePersonalStorage = 2,
        HideLogoutButton = 4,
        DisallowLoginFromClient = 8,
        DisallowLoginFromManager = 16,
        GuestUse = 32,
        GuestUseOnly = 64,
        GroupInscensitiveData = 128,
        AutoCreateGuest = 256,
        IsDefault = 512,
        UserLoginNotAllowed = 1024,
        CardLoginNotAllowed = 2048,
        PersonalStorageEnabled = EnablePersonalStorage,
        NoLoginFromClient = DisallowLoginFromClient,
        Guest = GuestUse,
        GUEST = GuestUse,
        IsGuestGroup = GuestUse,
        UserGroupGuestType = GuestUse,
    }

    /// <summary>
    /// Kind of a change to a user.
    /// </summary>
    public enum UserChangeType
    {
        Added,
        Update,
        Delete,
        Undelete,
        Created = Added,
        Remove = Delete,
    }

    /// <summary>
    /// Kind of user account.
    /// </summary>
    public enum UserType
    {
        Self,
    }

    /// <summary>
    /// Sex of a user.
    /// </summary>
    public enum Sex
    {
        NA,
        Male,
        Female,
    }

    /// <summary>
    /// State of a verification.
    /// </summary>
    public enum VerificationStatus
    {
        Pending,
        Confirmed,
        OK = Confirmed,
    }

    /// <summary>
    /// State of a token.
    /// </summary>
    public enum TokenStatus
    {
        Valid,
        Activated,
        Expired,
        Revoked,
        Disabled,
        Active = Valid,
        Terminated = Revoked,
    }

    /// <summary>
    /// How shifts are assigned (the manager's and the web API's names of the same three rules).
    /// </summary>
    public enum ShiftOption
    {
        None,
        NoRuleDefined = None,
        PerOperator,
        PerRegister,
        SingleUserSingleShift = PerOperator,
        SingleUserManyShifts = PerRegister,
    }

    /// <summary>
    /// Severity of a user note.
    /// </summary>
    public enum NoteSeverity
    {
    }

    /// <summary>
    /// State of a reservation.
    /// </summary>
    public enum ReservationStatus
    {
        None,
        Pending,
        Confirmed,
        Active,
        Ignored,
        New = Pending,
        NotConfirmed = Pending,
        Booked = Confirmed,
        Opened = Active,
    }

    /// <summary>
    /// State of a waiting line entry.
    /// </summary>
    public enum WaitingLineState
    {
        Waiting,
        Canceled,
        Redeemed,
    }

    /// <summary>
    /// State of a waiting line entry.
    /// </summary>
    public enum WaitingLineEntryState
    {
        Waiting,
        ACTIVE = Waiting,
    }

    /// <summary>
    /// State of a host group waiting line entry.
    /// </summary>
    public enum HostGroupWaitingLineEntryState
    {
        Waiting,
    }

    /// <summary>
    /// Waiting state of a host group.
    /// </summary>
    public enum HostGroupWaitingStateKind
    {
        InLine,
    }

    /// <summary>
    /// What happens when a waiting line entry times out.
    /// </summary>
    [Flags]
    public enum WaitingLineTimeoutOption
    {
        None = 0,
        Disabled = 1,
        Remove = 2,
    }
}
