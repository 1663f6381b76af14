using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

public class OrderCalculatePaymentModelOptions : IOrderCalculateOptionsModel
{
    public List<OrderLineModel> OrderLines { get; set; }

    /// <summary>
    /// Plain int, so an omitted method arrives as 0.
    /// </summary>
    public int PreferredPaymentMethodId { get; set; }
}
