/*
 * Receipt payment split: electronic and advance payment sums as strings, each "0.0" unless set.
 */
using System.Text.Json.Serialization;
using System.Text.Json;

namespace Gizmo.PaymentProviders.Models.CloudPayments;

public sealed class CloudPaymentsReceiptsAmountModel
{
    [JsonPropertyName("electronic")]
    public string Electronic { get; init; } = "0.0";

    [JsonPropertyName("advancepayment")]
    public string AdvancePayment { get; init; } = "0.0";
}
