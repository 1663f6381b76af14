namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the register transactions list.
/// </summary>
public class RegisterTransactionsFilter : IModelFilter<RegisterTransactionModel>
{
    public DateTime? DateFrom { get; set; }

    public DateTime? DateTo { get; set; }

    public ModelFilterPagination Pagination { get; set; }
}
