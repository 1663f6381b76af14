namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the product groups list.
/// </summary>
public class ProductGroupsFilter : IModelFilter<ProductGroupModel>
{
    public string GroupName { get; set; }

    public ModelFilterPagination Pagination { get; set; }
}
