namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the host groups list.
/// </summary>
public class HostGroupsFilter
{
    public string GroupName { get; set; }
}
