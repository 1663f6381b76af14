namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the asset types list.
/// </summary>
public class AssetTypesFilter : IModelFilter<AssetTypeModel>
{
    public string AssetTypeName { get; set; }

    public ModelFilterPagination Pagination { get; set; }
}
