namespace Gizmo.Web.Api.Models;

/// <summary>
/// This wraps a single host id, and each list entry carries only that id.
/// </summary>
public class ReservationModelHost
{
    public int HostId { get; set; }
}
