/*
 * Extends the common Click reply with merchant_prepare_id, which stays 0 when not assigned.
 */
using System.Text.Json.Serialization;

namespace Gizmo.PaymentProviders.Models.Click;

public record ClickPaymentPrepareResponse : ClickPaymentResponse
{
    [JsonPropertyName("merchant_prepare_id")]
    public long MerchantPrepareId { get; init; } = 0L;
}
