using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the user orders list.
/// </summary>
[MessagePackObject(true)]
public class UserOrdersFilter : IModelFilter<UserOrderModel>
{
    public ModelFilterPagination Pagination { get; set; }
}
