namespace Gizmo.Web.Api.Models;

public enum AccountCreationCompleteResultCode
{
    /// <summary>
    /// Success is 0, so an unset result reads as Success; Ok shares its value.
    /// </summary>
    Success,
    Error,
    UserProfileNull,
    CouldNotFoundNormalUserGroup,
    NotAllowedForEmail,
    Ok = Success,
}
