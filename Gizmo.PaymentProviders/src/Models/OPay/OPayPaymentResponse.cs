/*
 * Holds OPay's reply to a payment request, including the cashier URL to send the payer to.
 */
namespace Gizmo.PaymentProviders.Models.OPay;

public class OPayPaymentResponse
{
    public string Reference { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, yet starts as an empty string until deserialization assigns a value, null
    /// included.
    /// </summary>
    public string? OrderNo { get; set; } = string.Empty;
    public string? CashierUrl { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
}
