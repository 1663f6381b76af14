namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update a product time disallowed host group.
/// </summary>
public class ProductTimeDisallowedHostGroupModelUpdate
{
    public int HostGroupId { get; set; }

    public int Id { get; set; }

    public bool IsDisallowed { get; set; }

    public int TimeProductId { get; set; }
}
