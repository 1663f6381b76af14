using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the user application categories list.
/// </summary>
[MessagePackObject(true)]
public class UserApplicationCategoriesFilter : IModelFilter<UserApplicationCategoryModel>
{
    public ModelFilterPagination Pagination { get; set; }
}
