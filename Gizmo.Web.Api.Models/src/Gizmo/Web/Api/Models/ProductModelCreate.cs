using Gizmo.Web.Api.Models.Abstractions;
using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create a product.
/// </summary>
public class ProductModelCreate : IProductModel
{
    public string Barcode { get; set; }

    public ProductBundleModel Bundle { get; set; }

    /// <summary>
    /// Cost is nullable while Price is not, so an unset Price stays 0 rather than null.
    /// </summary>
    public decimal? Cost { get; set; }

    public string Description { get; set; }

    public bool DisallowClientOrder { get; set; }

    public bool DisallowSaleIfOutOfStock { get; set; }

    public int DisplayOrder { get; set; }

    public bool EnableStock { get; set; }

    public bool IsDeleted { get; set; }

    public bool IsService { get; set; }

    public string Name { get; set; }

    public int? Points { get; set; }

    public int? PointsPrice { get; set; }

    public decimal Price { get; set; }

    public int ProductGroupId { get; set; }

    /// <summary>
    /// ProductType is set here but ProductModelUpdate has no such member, so an update cannot carry
    /// it.
    /// </summary>
    public ProductType ProductType { get; set; }

    public PurchaseOptionType PurchaseOptions { get; set; }

    public bool RestrictGuestSale { get; set; }

    public bool RestrictSale { get; set; }

    public bool StockAlert { get; set; }

    public int StockAlertThreshold { get; set; }

    public decimal StockProductAmount { get; set; }

    public bool StockTargetDifferentProduct { get; set; }

    /// <summary>
    /// This nullable target is separate from StockTargetDifferentProduct, so the two can disagree.
    /// </summary>
    public int? StockTargetProductId { get; set; }

    public ProductTimeModel TimeProduct { get; set; }
}
