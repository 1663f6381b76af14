/*
 * Kaspi pay reply: the check reply fields plus prv_txn_id, empty unless set.
 */
using System.Text.Json.Serialization;

namespace Gizmo.PaymentProviders.Models.Kaspi;

public sealed record KaspiToGizmoPaymentPayResponse : KaspiToGizmoPaymentCheckResponse
{
    [JsonPropertyName("prv_txn_id")]
    public string PrvTxnId { get; init; }
        = string.Empty;
}
