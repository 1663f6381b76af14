namespace Gizmo.Web.Api.Models;

public class OrderLineDeliveredStatusModel
{
    /// <summary>
    /// The delivery fields are nullable. Quantity is not, so it always holds a value.
    /// </summary>
    public decimal? DeliveredQuantity { get; set; }

    public DateTime? DeliveredTime { get; set; }

    public bool? IsDelivered { get; set; }

    public decimal Quantity { get; set; }
}
