namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create a product time disallowed host group.
/// </summary>
public class ProductTimeDisallowedHostGroupModelCreate
{
    public int HostGroupId { get; set; }

    public bool IsDisallowed { get; set; }
}
