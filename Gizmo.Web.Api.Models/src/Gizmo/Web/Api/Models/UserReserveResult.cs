namespace Gizmo.Web.Api.Models;

public enum UserReserveResult
{
    None,
    Success,
    NotSuccessful,
    HostNotFound,
    HostSlotInUse,
    MaximumSessionsReached,
    INVALID_DATA,
    INVALID_HOST,
    WRONG_GUEST_GROUP,
    CANNOT_ADD,
    ERROR,
    /// <summary>
    /// NONE and OK are aliases that share the values of None and Success.
    /// </summary>
    NONE = None,
    OK = Success,
}
