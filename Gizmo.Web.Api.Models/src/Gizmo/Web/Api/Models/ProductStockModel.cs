using Gizmo.Web.Api.Models.Abstractions;
using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A product stock as the web API returns it.
/// </summary>
public class ProductStockModel : IWebApiModel
{
    public string BundledProducts { get; set; }

    public int Id { get; set; }

    public string Name { get; set; }

    public decimal OnHand { get; set; }

    public decimal PendingStock { get; set; }

    public decimal SoldStock { get; set; }

    public decimal Stock { get; set; }

    public StockOptionType StockOptions { get; set; }
}
