namespace Gizmo.PaymentProviders.Models.OPay.OPayPaymentRequestData;

public class OPayPaymentRequestUserInfo
{
    /// <summary>
    /// The provider puts an empty string here when no customer email is given.
    /// </summary>
    public string UserEmail { get; set; } = string.Empty;
}
