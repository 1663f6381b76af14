namespace Gizmo.PaymentProviders.Models.OPay.OPayPaymentRequestData;

public class OPayPaymentRequestProduct
{
    public string ProductId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Price is in major units, unlike the request total, which is in minor units.
    /// </summary>
    public decimal Price { get; set; }
    public int Quantity { get; set; }
}
