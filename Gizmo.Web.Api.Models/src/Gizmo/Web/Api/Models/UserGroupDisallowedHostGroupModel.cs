namespace Gizmo.Web.Api.Models;

/// <summary>
/// A user group disallowed host group as the web API returns it.
/// </summary>
public class UserGroupDisallowedHostGroupModel
{
    public int HostGroupId { get; set; }

    public int Id { get; set; }

    public bool IsDisallowed { get; set; }

    public int UserGroupId { get; set; }
}
