namespace Gizmo.Server.Exceptions
{
    /// <summary>
    /// Codes for the user group rules. Each UserGroupException carries exactly one, given when it
    /// is created.
    /// </summary>
    public enum UserGroupExceptionErrorCode
    {
        GUEST_GROUP_OPTION_NOT_SET,
        GuestNotEligable
    }

    /// <summary>
    /// A user group rule was broken.
    /// </summary>
    [ExceptionFilterCode(ExceptionCode.UserGroupException)]
    public class UserGroupException : ErrorCodeExceptionBase<UserGroupExceptionErrorCode>
    {
        public UserGroupException(UserGroupExceptionErrorCode errorCode) : base(errorCode)
        {
        }
    }
}
