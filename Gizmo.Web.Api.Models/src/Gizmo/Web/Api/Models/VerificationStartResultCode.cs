namespace Gizmo.Web.Api.Models;

public enum VerificationStartResultCode
{
    Success,
    Error,
    GeneralError,
    NotAllowed,
    NoProvider,
    UserNotFound,
    InvalidAddress,
    EmailInUse,
    EmailValidationFailed,
    EmailProviderNotAvailable,
    MailServiceUnavailable,
    MobilePhoneInUse,
    MobilePhoneValidationFailed,
    MobileProviderNotAvailable,
    /// <summary>
    /// These are aliases, not new values: Ok equals Success (0) and Failed equals Error (1).
    /// </summary>
    Ok = Success,
    Failed = Error,
}
