namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the assets list.
/// </summary>
public class AssetsFilter : IModelFilter<AssetModel>
{
    public ModelFilterPagination Pagination { get; set; }
}
