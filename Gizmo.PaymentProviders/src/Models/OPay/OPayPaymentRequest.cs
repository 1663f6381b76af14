/*
 * Describes an OPay payment creation request: country, reference, amount, redirect and callback
 * URLs, expiry, user info and products.
 */
using Gizmo.PaymentProviders.Models.OPay.OPayPaymentRequestData;

namespace Gizmo.PaymentProviders.Models.OPay;

public class OPayPaymentRequest
{
    public string Country { get; set; } = string.Empty;
    public string Reference { get; set; } = string.Empty;
    /// <summary>
    /// Created up front, like UserInfo and ProductList, so these nested parts are never null unless
    /// a caller assigns null.
    /// </summary>
    public OPayPaymentRequestAmount Amount { get; set; } = new OPayPaymentRequestAmount();
    
    public string ReturnUrl { get; set; } = string.Empty;
    
    public string CallbackUrl { get; set; } = string.Empty;
    
    public string CancelUrl { get; set; } = string.Empty;
    
    /// <summary>
    /// Defaults to 30 when the caller does not set a value.
    /// </summary>
    public int ExpireAt { get; set; } = 30;
    
    public OPayPaymentRequestUserInfo UserInfo { get; set; } = new OPayPaymentRequestUserInfo();
    
    /// <summary>
    /// Starts empty; callers add products or replace the whole list.
    /// </summary>
    public List<OPayPaymentRequestProduct> ProductList { get; set; } = new List<OPayPaymentRequestProduct>();
}
