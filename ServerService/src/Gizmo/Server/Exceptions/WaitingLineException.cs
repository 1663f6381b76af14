namespace Gizmo.Server.Exceptions
{
    /// <summary>
    /// Codes for the waiting line rules. Each WaitingLineException carries exactly one, passed to
    /// its constructor and kept by the base class.
    /// </summary>
    public enum WaitingLineExceptionErrorCode
    {
        NO_WAITING_FOUND,
        UserNotFound,
        FreeHost,
        DisallowedUserGroup,
        EntryNoLongerWaiting,
        WaitingLineMultiEntrySameHostGroup
    }

    /// <summary>
    /// A waiting line rule was broken.
    /// </summary>
    [ExceptionFilterCode(ExceptionCode.WaitingLineException)]
    public class WaitingLineException : ErrorCodeExceptionBase<WaitingLineExceptionErrorCode>
    {
        public WaitingLineException(WaitingLineExceptionErrorCode errorCode) : base(errorCode)
        {
        }
    }
}
