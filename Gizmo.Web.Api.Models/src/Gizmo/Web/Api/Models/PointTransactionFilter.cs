using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the point transaction list.
/// </summary>
public class PointTransactionFilter : IModelFilter<PointTransactionModel>
{
    public DateTime? DateFrom { get; set; }

    public DateTime? DateTo { get; set; }

    public ModelFilterPagination Pagination { get; set; }

    public RegisterTransactionType? Type { get; set; }

    public int? UserId { get; set; }
}
