namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the applications list.
/// </summary>
public class ApplicationsFilter : IModelFilter<ApplicationModel>
{
    public ModelFilterPagination Pagination { get; set; }
    public string ApplicationTitle { get; set; }

    public int? CategoryId { get; set; }
}
