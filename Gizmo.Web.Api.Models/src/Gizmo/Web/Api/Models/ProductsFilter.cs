using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the products list.
/// </summary>
public class ProductsFilter : IModelFilter<ProductModel>
{
    public IEnumerable<string> Expand { get; set; }

    /// <summary>
    /// Nullable criteria let the filter leave a value unset, as distinct from false or 0.
    /// </summary>
    public bool? IsDeleted { get; set; }

    public ModelFilterPagination Pagination { get; set; }

    public int? ProductGroupId { get; set; }

    public string ProductName { get; set; }

    public ProductType? ProductType { get; set; }
}
