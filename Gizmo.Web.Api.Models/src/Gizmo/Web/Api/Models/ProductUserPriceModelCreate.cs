using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create a product user price.
/// </summary>
public class ProductUserPriceModelCreate
{
    public int? ClientId { get; set; }

    public bool IsEnabled { get; set; }

    public int PointsPrice { get; set; }

    public decimal Price { get; set; }

    public PurchaseOptionType? PurchaseOptions { get; set; }

    public int UserGroupId { get; set; }
}
