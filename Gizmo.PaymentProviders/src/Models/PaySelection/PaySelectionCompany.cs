/*
 * Describes the seller in a PaySelection receipt, serialized with snake_case JSON names.
 */
using System.Text.Json.Serialization;

namespace Gizmo.PaymentProviders.Models.PaySelection;

public sealed class PaySelectionCompany
{
    [JsonPropertyName("sno")]
    public string Sno { get; set; } = "usn_income";

    [JsonPropertyName("inn")]
    public string INN { get; set; } = string.Empty;

    [JsonPropertyName("payment_address")]
    public string PaymentAddress { get; set; } = string.Empty;
}
