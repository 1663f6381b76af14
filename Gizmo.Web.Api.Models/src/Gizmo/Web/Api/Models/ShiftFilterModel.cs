namespace Gizmo.Web.Api.Models;

/// <summary>
/// A shift filter as the web API returns it.
/// </summary>
public class ShiftFilterModel : IModelFilter<ShiftModel>
{
    public bool? IsActive { get; set; }

    public int? OperatorId { get; set; }

    public ModelFilterPagination Pagination { get; set; }

    public int? RegisterId { get; set; }
}
