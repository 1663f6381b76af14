namespace Gizmo.Web.Api.Models;

/// <summary>
/// A client reservation as the web API returns it.
/// </summary>
public class ClientReservationModel
{
    public bool EnableLoginBlock { get; set; }

    public bool EnableLoginUnblock { get; set; }

    public DateTime LoginBlockTime { get; set; }

    public DateTime LoginUnblockTime { get; set; }

    public int NextReservationId { get; set; }

    public DateTime? NextReservationTime { get; set; }
}
