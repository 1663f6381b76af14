namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the time sale presets list.
/// </summary>
public class TimeSalePresetsFilter : IModelFilter<TimeSalePresetModel>
{
    public ModelFilterPagination Pagination { get; set; }
}
