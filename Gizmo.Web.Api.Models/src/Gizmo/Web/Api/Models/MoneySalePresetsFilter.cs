namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the money sale presets list.
/// </summary>
public class MoneySalePresetsFilter : IModelFilter<MoneySalePresetModel>
{
    public ModelFilterPagination Pagination { get; set; }
}
