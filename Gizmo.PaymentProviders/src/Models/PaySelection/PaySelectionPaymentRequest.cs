/*
 * Groups the parts of a PaySelection payment request: receipt, payment, metadata, customer and
 * recurring data.
 */
namespace Gizmo.PaymentProviders.Models.PaySelection;

public class PaySelectionPaymentRequest
{
    /// <summary>
    /// ReceiptData, CustomerInfo and RecurringData stay null unless set in an object initializer,
    /// so callers must supply them.
    /// </summary>
    public PaySelectionReceiptData ReceiptData { get; init; } = default!;
    public PaySelectionPaymentData PaymentRequest { get; set; } = new();
    public PaySelectionMetaData MetaData { get; init; } = new();
    public PaySelectionCustomerInfo CustomerInfo { get; init; } = default!;
    public PaySelectionRecurringData RecurringData { get; init; } = default!;
}
