namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update a user group disallowed host group.
/// </summary>
public class UserGroupDisallowedHostGroupModelUpdate
{
    public int HostGroupId { get; set; }

    public int Id { get; set; }

    public bool IsDisallowed { get; set; }

    public int UserGroupId { get; set; }
}
