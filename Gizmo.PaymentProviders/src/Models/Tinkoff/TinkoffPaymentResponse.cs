using Gizmo.PaymentProviders.Enums;

namespace Gizmo.PaymentProviders.Models.Tinkoff;

/// <summary>
/// Result of Init. PaymentId, inherited from the base class, is needed for the GetQr and Charge
/// calls that follow.
/// </summary>
public class TinkoffPaymentResponse : TinkoffResponseBase
{
    /// <summary>
    /// Amount in kopeks.
    /// </summary>
    public int Amount { get; set; }

    /// <summary>
    /// Payment status.
    /// Possible values:
    /// NEW, FORM_SHOWED, DEADLINE_EXPIRED, CANCELED, PREAUTHORIZING, AUTHORIZING, 3DS_CHECKING, 3DS_CHECKED, AUTHORIZED, REJECTED, AUTH_FAIL
    /// </summary>
    public string? Status { get; set; }

    /// <summary>
    /// A link to the transaction page, where the customer should pay in case POST (r) is used.
    /// </summary>
    public string? PaymentUrl { get; set; }
}
