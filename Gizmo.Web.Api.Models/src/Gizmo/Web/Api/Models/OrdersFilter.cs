using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the orders list.
/// </summary>
public class OrdersFilter : IModelFilter<OrderModel>
{
    public DateTime? DateFrom { get; set; }

    public DateTime? DateTo { get; set; }

    /// <summary>
    /// Same shape as ModelFilterOptions.Expand, but this filter carries it directly.
    /// </summary>
    public IEnumerable<string> Expand { get; set; }

    public ModelFilterPagination Pagination { get; set; }

    public ReservationStatus? Status { get; set; }
}
