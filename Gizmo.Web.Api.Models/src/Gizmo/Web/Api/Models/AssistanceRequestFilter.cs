using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the assistance request list.
/// </summary>
public class AssistanceRequestFilter
{
    public ReservationStatus? Status { get; set; }

    public int? UserId { get; set; }
}
