namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the hosts list.
/// </summary>
public class HostsFilter : IModelFilter<HostModel>
{
    public string HostName { get; set; }

    public bool? IsDeleted { get; set; }

    public ModelFilterPagination Pagination { get; set; }
}
