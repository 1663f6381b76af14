namespace Gizmo.Web.Api.Models;

/// <summary>
/// A product hidden host group as the web API returns it.
/// </summary>
public class ProductHiddenHostGroupModel
{
    public int HostGroupId { get; set; }

    public int Id { get; set; }

    public bool IsHidden { get; set; }

    public int ProductId { get; set; }
}
