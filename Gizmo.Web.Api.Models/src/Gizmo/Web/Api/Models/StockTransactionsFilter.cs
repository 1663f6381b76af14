namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the stock transactions list.
/// </summary>
public class StockTransactionsFilter : IModelFilter<StockTransactionModel>
{
    public DateTime? DateFrom { get; set; }

    public DateTime? DateTo { get; set; }

    public ModelFilterPagination Pagination { get; set; }
}
