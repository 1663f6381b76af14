namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the application categories list.
/// </summary>
public class ApplicationCategoriesFilter : IModelFilter<ApplicationCategoryModel>
{
    public ModelFilterPagination Pagination { get; set; }
}
