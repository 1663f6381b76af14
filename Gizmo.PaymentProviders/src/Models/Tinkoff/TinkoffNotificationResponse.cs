using System.Text.Json.Serialization;
using System.Collections.Generic;
using Gizmo.PaymentProviders.Enums;

namespace Gizmo.PaymentProviders.Models.Tinkoff;

/// <summary>
/// Body of the bank's notification. The token check re-serializes every non-null property except
/// Data, Token and PayStatus, so adding or renaming a property changes the hash input.
/// </summary>
public class TinkoffNotificationResponse : TinkoffResponseBase
{
    /// <summary>
    /// Current status of the payment, 
    /// see <see cref="Status"/> for more information
    /// </summary>
    [JsonIgnore]
    public TinkoffPaymentStatus PayStatus => TinkoffPaymentStatusConverter.GetStatus(Status);

    /// <summary>
    /// Status of the payment
    /// </summary>
    public string? Status { get; set; }

    /// <summary>
    /// Amount in kopeks
    /// </summary>
    public int Amount { get; set; }

    /// <summary>
    /// The identifier of the bank card from which payment was made.
    /// Available on connection to P2P.
    /// Out-of-date payment cards are cleared for 1 time per day by the machine.
    /// The frequency of clearing is {from 00:00 to 01:00}.
    /// </summary>
    public long? CardId { get; set; }

    /// <summary>
    /// Bank Card Number
    /// </summary>
    public string? Pan { get; set; }

    /// <summary>
    /// Cardholder Expiration Date
    /// </summary>
    public string? ExpDate { get; set; }

    /// <summary>
    /// The identifier of the payment method linked to the client, used for recurring payments.
    /// </summary>
    public long? RebillId { get; set; }

    /// <summary>
    /// Token (signature)
    /// </summary>
    public string? Token { get; set; }

    /// <summary>
    /// Additional data, which containts an ApprovalCode.
    /// </summary>
    [JsonPropertyName("DATA")]
    public Dictionary<string, string>? Data { get; set; }

    /// <summary>
    /// Bank Card Holder Name
    /// </summary>
    public string? CardHolder { get; set; }
}
