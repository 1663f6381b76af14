/*
 * Extends the common Click reply with an optional merchant_confirm_id, left null when none is
 * assigned.
 */
using System.Text.Json.Serialization;

namespace Gizmo.PaymentProviders.Models.Click;

public sealed record ClickPaymentCompleteResponse : ClickPaymentResponse
{
    [JsonPropertyName("merchant_confirm_id")]
    public long? MerchantConfirmId { get; init; }
}
