/*
 * Redirect URL and QR code image for a Click payment, both empty by default.
 */
namespace Gizmo.PaymentProviders.Models.Click;

public sealed record GizmoToClickPayment
{
    public string RedirectUrl { get; init; } = string.Empty;

    public string QrCodeImage { get; init; } = string.Empty;
}
