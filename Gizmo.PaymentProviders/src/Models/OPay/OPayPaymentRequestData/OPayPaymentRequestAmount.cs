/*
 * Pairs an OPay payment total with its currency code.
 */
namespace Gizmo.PaymentProviders.Models.OPay.OPayPaymentRequestData;

public class OPayPaymentRequestAmount
{
    public decimal Total { get; set; } = 0;
    public string Currency { get; set; } = string.Empty;
}
