namespace Gizmo.Web.Api.Models;

/// <summary>
/// A product disallowed user group as the web API returns it.
/// </summary>
public class ProductDisallowedUserGroupModel
{
    public int Id { get; set; }

    public bool IsDisallowed { get; set; }

    public int ProductId { get; set; }

    public int? UserGroupId { get; set; }
}
