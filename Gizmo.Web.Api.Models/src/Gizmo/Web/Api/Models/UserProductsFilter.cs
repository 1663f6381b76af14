namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the user products list.
/// </summary>
public class UserProductsFilter : IModelFilter<UserProductModel>
{
    public ModelFilterPagination Pagination { get; set; }
}
