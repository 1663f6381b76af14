namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the host icons list.
/// </summary>
public class HostIconsFilter : IModelFilter<HostIconModel>
{
    public ModelFilterPagination Pagination { get; set; }
}
