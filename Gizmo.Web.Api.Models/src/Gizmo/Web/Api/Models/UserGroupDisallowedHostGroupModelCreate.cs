namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create a user group disallowed host group.
/// </summary>
public class UserGroupDisallowedHostGroupModelCreate
{
    public int HostGroupId { get; set; }

    public bool IsDisallowed { get; set; }
}
