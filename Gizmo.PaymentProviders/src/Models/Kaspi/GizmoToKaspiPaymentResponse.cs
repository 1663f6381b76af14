/*
 * Returns the Kaspi payment start result to Gizmo: a result code, redirect URL, optional message
 * and QR image.
 */
using static Gizmo.PaymentProviders.Enums.KaspiEnums;

namespace Gizmo.PaymentProviders.Models.Kaspi;

public sealed record GizmoToKaspiPaymentResponse
{
    public GizmoToKaspiResultCode Code { get; init; }
    public string RedirectUrl { get; init; } = string.Empty;
    public string? Message { get; init; }
    public string? QrCodeImage { get; init; }
}
