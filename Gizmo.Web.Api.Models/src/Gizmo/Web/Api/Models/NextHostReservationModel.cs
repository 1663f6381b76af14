using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A next host reservation as the web API returns it.
/// </summary>
[MessagePackObject(true)]
public class NextHostReservationModel
{
    public int? NextReservationDuration { get; set; }

    public int NextReservationId { get; set; }

    public DateTime? NextReservationTime { get; set; }
}
