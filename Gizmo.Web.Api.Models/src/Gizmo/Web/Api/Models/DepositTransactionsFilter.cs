namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the deposit transactions list.
/// </summary>
public class DepositTransactionsFilter : IModelFilter<DepositTransactionModel>
{
    public DateTime? DateFrom { get; set; }

    public DateTime? DateTo { get; set; }

    public ModelFilterPagination Pagination { get; set; }

    public int? UserId { get; set; }
}
