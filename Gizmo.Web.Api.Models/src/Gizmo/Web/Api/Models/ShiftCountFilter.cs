namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the shift count list.
/// </summary>
public class ShiftCountFilter : IModelFilter<ShiftCountModel>
{
    public ModelFilterPagination Pagination { get; set; }

    public int? ShiftId { get; set; }
}
