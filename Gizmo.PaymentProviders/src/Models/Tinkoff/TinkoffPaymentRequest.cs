using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace Gizmo.PaymentProviders.Models.Tinkoff;

/// <summary>
/// Request body for /v2/Init/. Only Description, Amount, OrderId, TerminalKey, SuccessURL and
/// FailURL are covered by the token.
/// </summary>
public class TinkoffPaymentRequest
{
    /// <summary>
    /// Amount in kopeks.
    /// </summary>
    public int Amount { get; set; }

    /// <summary>
    /// Order Id.
    /// </summary>
    public string OrderId { get; set; } = string.Empty;

    /// <summary>
    /// Shopper IP address.
    /// This data must be passed from the payer's device. 
    /// </summary>
    public string? IP { get; set; }

    /// <summary>
    /// Payment description.
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Key of the customer in the TerminalKey context. Used for bound cards.
    /// </summary>
    public string? CustomerKey { get; set; }

    /// <summary>
    /// Recurring payment sign.
    /// </summary>
    public string? Recurrent { get; set; }

    /// <summary>
    /// Payment type.
    /// Possible values:
    /// O — single-stage payment,
    /// T — two-stage payment.
    /// </summary>
    public string? PayType { get; set; }

    /// <summary>
    /// Language of the payment page. Possible values: ru, en.
    /// If this parameter is not set, the card data entry page will be opened in Russian.
    /// </summary>
    public string? Language { get; set; }

    /// <summary>
    /// URL to be requested by the Terminal when the transaction status changes.
    /// If the Terminal does not have this URL, the notification URL defined in the settings profile will be used.
    /// If there is no such URL, no requests shall be sent.
    /// </summary>
    public string? NotificationURL { get; set; }

    /// <summary>
    /// URL on the merchant site, that the customer is redirected to in case of successful payment.
    /// </summary>
    public string? SuccessURL { get; set; }

    /// <summary>
    /// URL on the merchant site, that the customer is redirected to in case of an unsuccessful payment.
    /// </summary>
    public string? FailURL { get; set; }

    /// <summary>
    /// Amount of time available for paying for an order.
    /// By default, without the parameter: payment is available for 1 hour.
    /// Format: ISO 8601.
    /// </summary>
    public string? RedirectDueDate { get; set; }

    /// <summary>
    /// An object, containing the fields internally used by the bank and echoed in the Notification request. Max. 20 key/value pairs, max. key length 20 characters, max. value length 100 characters.
    /// </summary>
    [JsonPropertyName("DATA")]
    public Dictionary<string, string>? Data { get; set; }

    // MerchantInn, default — inn, which is passed by merchant on creation
    // MerchantName, default — name of merchant's organisation
    // MerchantCity — required field!
    // MerchantAddress — required field!
    // TerminalKey, default — merchant's terminal key
    public string? Descriptor { get; set; }


    /// <summary>
    /// Terminal Key, issued by the Bank when connecting to Acquiring
    /// </summary>
    public string TerminalKey { get; set; } = string.Empty;

    /// <summary>
    /// Token (signature).
    /// </summary>
    public string Token { get; set; } = string.Empty;

    /// <summary>
    /// Receipt (necessary for 54-FZ)
    /// </summary>
    public Receipt.TinkoffReceipt Receipt { get; set; } = new Receipt.TinkoffReceipt();
}
