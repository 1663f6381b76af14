namespace Gizmo.Web.Api.Models;

public enum PasswordRecoveryCompleteResultCode
{
    /// <summary>
    /// Success is 0, the default, so an unset result reads as success.
    /// </summary>
    Success,
    Exception,
    OperationTerminated,
    OperationTypeMismatch,
    TokenActivated,
    TokenCodeNotFound,
    TokenExpired,
}
