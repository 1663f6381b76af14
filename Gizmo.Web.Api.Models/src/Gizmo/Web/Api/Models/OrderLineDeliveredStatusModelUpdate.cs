namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update an order line delivered status.
/// </summary>
public class OrderLineDeliveredStatusModelUpdate
{
    public decimal? DeliveredQuantity { get; set; }

    public bool? IsDelivered { get; set; }
}
