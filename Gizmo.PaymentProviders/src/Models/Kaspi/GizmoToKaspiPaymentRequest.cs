/*
 * Carries the fields Gizmo sends to start a Kaspi payment, optionally asking for a QR code.
 */
namespace Gizmo.PaymentProviders.Models.Kaspi;

public sealed record GizmoToKaspiPaymentRequest
{
    public string TranId { get; init; } = string.Empty;
    public string OrderId { get; init; } = string.Empty;
    public decimal Amount { get; init; } = 0;
    public string Service { get; init; } = string.Empty;
    public string ReturnUrl { get; init; } = string.Empty;
    public string? RefererHost { get; init; }
    /// <summary>
    /// Defaults to false, so no QR code is requested unless the caller sets it.
    /// </summary>
    public bool GenerateQrCode { get; init; } = false;
}
