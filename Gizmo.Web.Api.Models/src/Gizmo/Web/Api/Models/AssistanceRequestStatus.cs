namespace Gizmo.Web.Api.Models;

/// <summary>
/// Members take implicit values from zero, so reordering them changes each number.
/// </summary>
public enum AssistanceRequestStatus
{
    Pending,
    Accepted,
    Rejected,
    Cancelled,
}
