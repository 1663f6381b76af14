using ProtoBuf;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Field numbers are assigned implicitly, so renaming, adding or removing a public property can
/// change them on the wire.
/// </summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class UserSessionInfo
{
    public double BilledSpan { get; set; }

    public decimal Charge { get; set; }

    public DateTime? CreatedTime { get; set; }

    public DateTime? EndTime { get; set; }

    public string EndpointName { get; set; }

    public int Id { get; set; }

    public bool IsFirstUsageSession { get; set; }

    public double PrepaidFixed { get; set; }

    public double PrepaidProdutTime { get; set; }

    public double Span { get; set; }

    public DateTime? StartTime { get; set; }

    /// <summary>
    /// UsageSessionId is nullable; UseageSessionId is a separate non-nullable int.
    /// </summary>
    public int? UsageSessionId { get; set; }

    public int UseageSessionId { get; set; }

    public int UserId { get; set; }
}
