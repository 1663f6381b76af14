using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the payment intents list.
/// </summary>
public class PaymentIntentsFilter : IModelFilter<PaymentIntentModel>
{
    public DateTime? DateFrom { get; set; }

    public DateTime? DateTo { get; set; }

    public ModelFilterPagination Pagination { get; set; }

    public PaymentIntentState? State { get; set; }

    public int? UserId { get; set; }
}
