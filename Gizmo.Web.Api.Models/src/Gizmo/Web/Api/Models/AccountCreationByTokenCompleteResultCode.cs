namespace Gizmo.Web.Api.Models;

public enum AccountCreationByTokenCompleteResultCode
{
    /// <summary>
    /// Success is 0, so an unset result reads as Success; Ok shares its value.
    /// </summary>
    Success,
    Failed,
    TokenNotFound,
    TokenInvalid,
    TokenUsed,
    TokenExpired,
    TokenValidationFailed,
    InvalidProfile,
    InvalidVerification,
    VerificationCompleted,
    DefaultMaxPriorityGroupNotFound,
    Ok = Success,
}
