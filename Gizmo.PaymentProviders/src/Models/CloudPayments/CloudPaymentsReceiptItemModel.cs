/*
 * One receipt line with camelCase JSON names; price and amount are strings defaulting to "0",
 * quantity defaults to 1, vat and method are nullable, and object is an int that is 0 unless set.
 */
using System.Text.Json.Serialization;
using System.Text.Json;

namespace Gizmo.PaymentProviders.Models.CloudPayments;

public sealed class CloudPaymentsReceiptItemModel
{
    [JsonPropertyName("vat")]
    public int? Vat { get; init; }

    [JsonPropertyName("method")]
    public int? Method { get; init; }

    [JsonPropertyName("object")]
    public int Object { get; init; }

    [JsonPropertyName("label")]
    public string Label { get; init; } = string.Empty;

    [JsonPropertyName("measurementUnit")]
    public string MeasurementUnit { get; init; } = "0";

    [JsonPropertyName("price")]
    public string Price { get; init; } = "0";

    [JsonPropertyName("amount")]
    public string Amount { get; init; } = "0";

    [JsonPropertyName("quantity")]
    public int Quantity { get; init; } = 1;
}
