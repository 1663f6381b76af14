namespace Gizmo.Web.Api.Models;

public class InvoiceOrderModelOptions
{
    /// <summary>
    /// Payments defaults to null; each entry is an invoice payment create payload.
    /// </summary>
    public List<InvoicePaymentModelCreate> Payments { get; set; }
}
