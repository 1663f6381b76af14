namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the invoice payments list.
/// </summary>
public class InvoicePaymentsFilter : IModelFilter<InvoicePaymentModel>
{
    public DateTime? DateFrom { get; set; }

    public DateTime? DateTo { get; set; }

    public int? InvoiceId { get; set; }

    public ModelFilterPagination Pagination { get; set; }

    public int? UserId { get; set; }
}
