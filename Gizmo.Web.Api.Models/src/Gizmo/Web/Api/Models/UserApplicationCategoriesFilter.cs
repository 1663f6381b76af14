namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the user application categories list.
/// </summary>
public class UserApplicationCategoriesFilter : IModelFilter<UserApplicationCategoryModel>
{
    public ModelFilterPagination Pagination { get; set; }
}
