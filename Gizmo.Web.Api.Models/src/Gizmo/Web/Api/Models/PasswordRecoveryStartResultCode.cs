namespace Gizmo.Web.Api.Models;

public enum PasswordRecoveryStartResultCode
{
    /// <summary>
    /// Success is 0, so a default-initialized result model reports Success.
    /// </summary>
    Success,
    UserNotFound,
    MobilePhoneInvalid,
    SMSProviderDisabled,
    Exception,
}
