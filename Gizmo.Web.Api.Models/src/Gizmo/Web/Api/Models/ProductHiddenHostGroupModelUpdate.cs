namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update a product hidden host group.
/// </summary>
public class ProductHiddenHostGroupModelUpdate
{
    public int HostGroupId { get; set; }

    public int Id { get; set; }

    public bool IsHidden { get; set; }

    public int ProductId { get; set; }
}
