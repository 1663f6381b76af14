/*
 * Answers a Kaspi check request, adding a result code and optional comment to the shared payment
 * fields.
 */
using static Gizmo.PaymentProviders.Enums.KaspiEnums;

namespace Gizmo.PaymentProviders.Models.Kaspi;

public record KaspiToGizmoPaymentCheckResponse : KaspiToGizmoPayment
{
    public KaspiToGizmoResultCode Result { get; init; }
    public string? Comment { get; init; }
}
