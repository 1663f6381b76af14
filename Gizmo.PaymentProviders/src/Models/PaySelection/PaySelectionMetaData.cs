/*
 * Holds PaySelection request metadata; PaymentType defaults to "Pay".
 */
namespace Gizmo.PaymentProviders.Models.PaySelection;

public class PaySelectionMetaData
{
    public string PaymentType { get; set; } = "Pay";
    public string? TypeLink { get; set; }
    public bool PreviewForm { get; set; }
}
