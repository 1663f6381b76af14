namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the invoices list.
/// </summary>
public class InvoicesFilter : IModelFilter<InvoiceModel>
{
    public DateTime? DateFrom { get; set; }

    public DateTime? DateTo { get; set; }

    public IEnumerable<string> Expand { get; set; }

    /// <summary>
    /// Nullable, so the filter may leave voided state unset; Expand is a string list.
    /// </summary>
    public bool? IsVoided { get; set; }

    public ModelFilterPagination Pagination { get; set; }

    public int? UserId { get; set; }
}
