/*
 * Fields shared by every Click reply, with snake_case JSON names; a reply built without setting
 * them reports Success with error note "none", a zero click id and an empty merchant id.
 */
using System.Text.Json.Serialization;
using Gizmo.PaymentProviders.Enums;
using static Gizmo.PaymentProviders.Enums.ClickEnums;

namespace Gizmo.PaymentProviders.Models.Click;

public abstract record ClickPaymentResponse
{
    [JsonPropertyName("click_trans_id")]
    public long ClickTransId { get; init; } = 0L;

    [JsonPropertyName("merchant_trans_id")]
    public string MerchantTransId { get; init; }
        = string.Empty;

    [JsonPropertyName("error")]
    public ClickResultCode Error { get; init; }
        = ClickResultCode.Success;

    [JsonPropertyName("error_note")]
    public string ErrorNote { get; init; }
        = "none";
}
