namespace Gizmo.Web.Api.Models;

public enum VerificationCompleteResultCode
{
    /// <summary>
    /// Values are implicit and start at 0 for Success, so reordering members changes their numbers.
    /// </summary>
    Success,
    AddressAlreadyInUse,
    DatabaseObjectNotFound,
    GeneralError,
    InvalidConfirmationCode,
    InvalidToken,
    TokenDisabled,
    TokenExpired,
    TokenNotFound,
    VerificationNotPending,
}
