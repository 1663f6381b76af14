/*
 * Receipt body with taxation system, buyer email, lines and payment amounts; Items and Amounts
 * start as empty sequences and, unlike the init-only properties, can be reassigned after
 * construction.
 */
using System.Text.Json.Serialization;

namespace Gizmo.PaymentProviders.Models.CloudPayments;

public sealed class CloudPaymentsReceiptModelRequest
{
    [JsonPropertyName("taxationSystem")]
    public int? TaxationSystem { get; init; }

    [JsonPropertyName("email")]
    public string Email { get; init; } = string.Empty;

    [JsonPropertyName("items")]
    public IEnumerable<CloudPaymentsReceiptItemModel> Items { get; set; }
        = Enumerable.Empty<CloudPaymentsReceiptItemModel>();

    [JsonPropertyName("amounts")]
    public IEnumerable<CloudPaymentsReceiptsAmountModel> Amounts { get; set; }
        = Enumerable.Empty<CloudPaymentsReceiptsAmountModel>();
}
