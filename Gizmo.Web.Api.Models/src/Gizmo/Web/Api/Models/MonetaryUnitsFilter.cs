namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the monetary units list.
/// </summary>
public class MonetaryUnitsFilter : IModelFilter<MonetaryUnitModel>
{
    public bool? IsDeleted { get; set; }

    public ModelFilterPagination Pagination { get; set; }
}
