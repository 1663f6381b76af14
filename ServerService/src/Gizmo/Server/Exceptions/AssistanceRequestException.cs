namespace Gizmo.Server.Exceptions
{
    /// <summary>
    /// Member names become messages, so renaming a member changes what clients receive.
    /// </summary>
    public enum AssistanceRequestErrorCode
    {
        NotFound,
        PendingAssistanceRequestIsExists,
        UserHasNoIssuedSession,
        InvalidAssistanceRequestRejectStatus
    }

    /// <summary>
    /// An assistance request rule was broken.
    /// </summary>
    [ExceptionFilterCode(ExceptionCode.AssistanceRequestException)]
    public class AssistanceRequestException : ErrorCodeExceptionBase<AssistanceRequestErrorCode>
    {
        public AssistanceRequestException(AssistanceRequestErrorCode errorCode) : base(errorCode)
        {
        }
    }
}
