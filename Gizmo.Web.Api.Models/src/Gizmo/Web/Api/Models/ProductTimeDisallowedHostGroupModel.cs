namespace Gizmo.Web.Api.Models;

/// <summary>
/// A product time disallowed host group as the web API returns it.
/// </summary>
public class ProductTimeDisallowedHostGroupModel
{
    public int? HostGroupId { get; set; }

    public int Id { get; set; }

    public bool IsDisallowed { get; set; }

    public int TimeProductId { get; set; }
}
