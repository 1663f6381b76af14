namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the application groups list.
/// </summary>
public class ApplicationGroupsFilter : IModelFilter<ApplicationGroupModel>
{
    public string GroupName { get; set; }

    public ModelFilterPagination Pagination { get; set; }
}
