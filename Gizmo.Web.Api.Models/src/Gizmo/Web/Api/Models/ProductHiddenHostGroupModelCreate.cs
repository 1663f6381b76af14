namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create a product hidden host group.
/// </summary>
public class ProductHiddenHostGroupModelCreate
{
    public int HostGroupId { get; set; }

    public bool IsHidden { get; set; }
}
