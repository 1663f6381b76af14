using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the user products list.
/// </summary>
[MessagePackObject(true)]
public class UserProductsFilter : IModelFilter<UserProductModel>
{
    public ModelFilterPagination Pagination { get; set; }
}
