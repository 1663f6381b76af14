namespace Gizmo.Web.Api.Models;

/// <summary>
/// Values are implicit and start at 0, so Success is the enum's default value.
/// </summary>
public enum UserRecoverMethodGetResultCode
{
    Success,
    UserNotFound,
    Error,
}
