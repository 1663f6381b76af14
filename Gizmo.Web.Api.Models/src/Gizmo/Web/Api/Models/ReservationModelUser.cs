namespace Gizmo.Web.Api.Models;

/// <summary>
/// This wraps a single user id, separate from the reservation's own UserId.
/// </summary>
public class ReservationModelUser
{
    public int UserId { get; set; }
}
