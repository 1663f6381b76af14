using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the user payment methods list.
/// </summary>
[MessagePackObject(true)]
public class UserPaymentMethodsFilter : IModelFilter<UserPaymentMethodModel>
{
    public ModelFilterPagination Pagination { get; set; }
}
