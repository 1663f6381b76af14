using ProtoBuf;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// ProtoBuf numbers all public members implicitly in name order, so adding a property can shift
/// later field numbers.
/// </summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class LicenseKeyReservationInfo
{
    public string Application { get; set; }

    public string Executable { get; set; }

    public int HostId { get; set; }

    public string Hostname { get; set; }

    public string LicenseKey { get; set; }

    public int LicenseKeyId { get; set; }

    public int ReservationId { get; set; }

    public int UserId { get; set; }

    public string Username { get; set; }
}
