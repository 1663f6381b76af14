namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create a product disallowed user group.
/// </summary>
public class ProductDisallowedUserGroupModelCreate
{
    public bool IsDisallowed { get; set; }

    public int UserGroupId { get; set; }
}
