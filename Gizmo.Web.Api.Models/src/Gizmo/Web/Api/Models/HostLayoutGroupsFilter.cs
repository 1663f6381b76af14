namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the host layout groups list.
/// </summary>
public class HostLayoutGroupsFilter : IModelFilter<HostLayoutGroupModel>
{
    public IEnumerable<string> Expand { get; set; }

    public string LayoutGroupName { get; set; }

    public ModelFilterPagination Pagination { get; set; }
}
