namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the application tasks list.
/// </summary>
public class ApplicationTasksFilter : IModelFilter<ApplicationTaskModel>
{
    public ModelFilterPagination Pagination { get; set; }

    public string TaskName { get; set; }
}
