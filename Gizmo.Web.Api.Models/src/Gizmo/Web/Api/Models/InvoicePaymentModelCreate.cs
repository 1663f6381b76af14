namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create an invoice payment.
/// </summary>
public class InvoicePaymentModelCreate
{
    public decimal Amount { get; set; }

    public decimal AmountReceived { get; set; }

    public int InvoiceId { get; set; }

    public int PaymentMethodId { get; set; }
}
