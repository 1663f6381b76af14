namespace Gizmo.Server.Exceptions
{
    /// <summary>
    /// Member names become the exception message, so renaming any of them changes what clients
    /// receive. Several pairs look alike but are separate values; callers matching on a code must
    /// use the exact member.
    /// </summary>
    public enum ShiftExceptionErrorCode
    {
        NotFound,
        ShiftNotFound,
        EntityDoesNotExist,
        EntityIsNotLocked,
        NotActive,
        ShiftNotActive,
        NoActiveShift,
        ShiftEnded,
        ShiftEnding,
        Ending,
        NotEnding,
        ShiftIsLocked,
        AnotherOperatorIsEnding,
        HasActiveOperator,
        AlreadyStartedForRegister,
        NoOperatorSelected,
        NoRegisterSelected,
        OperatorIdNotDefined,
        RegisterCurrentIdNotDefined,
        SelectedRegisterIsDeleted,
        UnableUseSoftDeletedRegister,
        UnableUseEndingShift,
        ShiftOptionNotDefined,
        UserHasNoOption,
        UserOperatorHasNotOpenSift,
        OtherUserOperatorHasOpenSift
    }

    /// <summary>
    /// A cash-register shift rule was broken.
    /// </summary>
    [ExceptionFilterCode(ExceptionCode.ShiftException)]
    public class ShiftException : ErrorCodeExceptionBase<ShiftExceptionErrorCode>
    {
        public ShiftException(ShiftExceptionErrorCode errorCode) : base(errorCode)
        {
        }
    }
}
