namespace Gizmo.PaymentProviders.Models.Tinkoff;

/// <summary>
/// Request body for /v2/Charge/. Only PaymentId, RebillId and TerminalKey go into the token, so IP
/// and InfoEmail are sent but not signed.
/// </summary>
public class TinkoffChargeRequest
{
    /// <summary>
    /// Terminal Key, issued by the Bank when connecting to Acquiring
    /// </summary>
    public string TerminalKey { get; init; } = string.Empty;

    /// <summary>
    /// Payment ID, received from c2bInit method.
    /// </summary>
    public long PaymentId { get; init; }

    /// <summary>
    /// An identifier of a previously made payment.
    /// </summary>
    public long RebillId { get; init; }
    /// <summary>
    /// Token (signature)
    /// </summary>
    public string Token { get; init; } = string.Empty;

    /// <summary>
    /// Shopper IP address.
    /// This data must be passed from the payer's device. 
    /// </summary>
    public string? IP { get; init; }

    /// <summary>
    /// The e-mail to which the merchant sends the customer's receipt.
    /// If this parameter is passed in the Receipt object, it has a higher priority and overrides the Receipt.Email field.
    /// </summary>
    public string? InfoEmail { get; init; }

    /// <summary>
    /// Specifies whether the merchant will send emails to the customers with the payment receipt.
    /// Default value: false.
    /// </summary>
    public bool SendEmail => !string.IsNullOrWhiteSpace(InfoEmail);
}
