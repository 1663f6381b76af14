using System.Text.Json.Serialization;

namespace Gizmo.PaymentProviders.Models.Kaspi;

/// <summary>
/// Holds the fields shared by Kaspi-to-Gizmo payment messages, an amount and a transaction id.
/// </summary>
public abstract record KaspiToGizmoPayment
{
    public decimal Sum { get; init; }
    
    /// <summary>
    /// Binds to the snake_case JSON name rather than the default property name.
    /// </summary>
    [JsonPropertyName("txn_id")]
    public string TxnId { get; init; } = string.Empty;
}
