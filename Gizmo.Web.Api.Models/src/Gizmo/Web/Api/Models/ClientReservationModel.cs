using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A client reservation as the web API returns it.
/// </summary>
[MessagePackObject(true)]
public class ClientReservationModel
{
    public bool EnableLoginBlock { get; set; }

    public bool EnableLoginUnblock { get; set; }

    public int LoginBlockTime { get; set; }

    public int LoginUnblockTime { get; set; }

    public int NextReservationId { get; set; }

    public DateTime? NextReservationTime { get; set; }
}
