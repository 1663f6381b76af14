namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the payment methods list.
/// </summary>
public class PaymentMethodsFilter : IModelFilter<PaymentMethodModel>
{
    public bool? IsDeleted { get; set; }

    public ModelFilterPagination Pagination { get; set; }
}
