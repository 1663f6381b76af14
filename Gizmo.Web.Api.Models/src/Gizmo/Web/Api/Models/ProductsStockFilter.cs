namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the products stock list.
/// </summary>
public class ProductsStockFilter
{
    public int PageSize { get; set; }

    public string Query { get; set; }

    public int Start { get; set; }
}
