namespace IntegrationLib
{
    /// <summary>
    /// User is 0, so an unset UserRoles reads as User.
    /// </summary>
    public enum UserRoles
    {
        User,
        Guest,
        Member,
        Operator
    }

    /// <summary>
    /// Ok and ESuccess share the value of Success (0), so a switch cannot tell them apart and
    /// ToString may return any of the three names.
    /// </summary>
    public enum LoginResult
    {
        Success,
        Ok = Success,
        ESuccess = Success,
        Failed,
        EUnknown,
        Exception,
        DBException,
        InvalidPassword,
        WrongPassword,
        NotExisting,
        UserNotFound,
        UserDeleted,
        Disabled,
        UserDisabled,
        InvalidUserId,
        InvalidHostId,
        HostNotFound,
        HostOutOfService,
        HostPassiveForLogin,
        AccessDeniedHost,
        LoggedInHostWasReserved,
        EActive,
        EWaitingLinePass,
        ENoFreeSlots,
        ESlotAlreadyActive,
        ENoAllowedNegBalance,
        ENoAllowedToAddGuest,
        InvalidSlot,
        SlotUnavailable,
        SameUserInSameSlot,
        InvalidMaximumUsers,
        InsufficientBalance,
        UserHasNoCreditAvailable,
        AgeRestrictionFailed,
        CardLoginNotAllowed,
        GuestUserGroupNotFound,
        AccountCreationFailed,
        FailedDiagnosticsNotifyAdministrator
    }

    /// <summary>
    /// UserNotLoggedIn shares the value of NotLoggedIn.
    /// </summary>
    public enum LogoutResult
    {
        Success,
        NotLoggedIn,
        UserNotLoggedIn = NotLoggedIn,
        InvalidUserId,
        LogoutFailed
    }

    public enum MoveResult
    {
        ESuccess,
        EUnknown,
        ECouldNotMove
    }

    /// <summary>
    /// Pass shares the value of Success.
    /// </summary>
    public enum ReservationPassResult
    {
        Success,
        Pass = Success,
        Error,
        UserNotFound,
        UnblockTimeNotPassed
    }
}
