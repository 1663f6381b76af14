namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the host groups list.
/// </summary>
public class HostGroupsFilter : IModelFilter<HostGroupModel>
{
    public ModelFilterPagination Pagination { get; set; }
    public string GroupName { get; set; }
}
