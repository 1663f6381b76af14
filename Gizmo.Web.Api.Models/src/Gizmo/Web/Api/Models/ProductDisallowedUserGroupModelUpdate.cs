namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update a product disallowed user group.
/// </summary>
public class ProductDisallowedUserGroupModelUpdate
{
    public int Id { get; set; }

    public bool IsDisallowed { get; set; }

    public int ProductId { get; set; }

    public int UserGroupId { get; set; }
}
