namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the products stock list.
/// </summary>
public class ProductsStockFilter : IModelFilter<ProductStockModel>
{
    public ModelFilterPagination Pagination { get; set; }

    public int PageSize { get; set; }

    public string Query { get; set; }

    public int Start { get; set; }
}
