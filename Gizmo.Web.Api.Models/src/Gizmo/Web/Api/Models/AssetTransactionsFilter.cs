namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the asset transactions list.
/// </summary>
public class AssetTransactionsFilter : IModelFilter<AssetTransactionModel>
{
    public DateTime? DateFrom { get; set; }

    public DateTime? DateTo { get; set; }

    public bool? IsActive { get; set; }

    public ModelFilterPagination Pagination { get; set; }

    public int? UserId { get; set; }
}
