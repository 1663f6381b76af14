namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the taxes list.
/// </summary>
public class TaxesFilter : IModelFilter<TaxModel>
{
    public ModelFilterPagination Pagination { get; set; }
}
