/*
 * Wraps a PaySelection receipt together with a local-time timestamp string.
 */
using System.Text.Json.Serialization;

namespace Gizmo.PaymentProviders.Models.PaySelection;

public sealed class PaySelectionReceiptData
{
    [JsonPropertyName("receipt")]
    public PaySelectionReceipt Receipt { get; init; } = new PaySelectionReceipt();

    [JsonPropertyName("timestamp")]
    public string TimeStamp { get; } = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
}
