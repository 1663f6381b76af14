using Gizmo.Web.Api.Models;
using SharedLib;

namespace Gizmo.Web.Api.Models.Abstractions;

/// <summary>
/// Members that the product model and its create and update models share.
/// </summary>
public interface IProductModel
{
    string Barcode { get; set; }

    ProductBundleModel Bundle { get; set; }

    /// <summary>
    /// Cost is nullable, while Price is a plain decimal that always has a value.
    /// </summary>
    decimal? Cost { get; set; }

    string Description { get; set; }

    bool DisallowClientOrder { get; set; }

    bool DisallowSaleIfOutOfStock { get; set; }

    int DisplayOrder { get; set; }

    bool EnableStock { get; set; }

    bool IsDeleted { get; set; }

    bool IsService { get; set; }

    string Name { get; set; }

    /// <summary>
    /// Points and PointsPrice are nullable and may be left unset.
    /// </summary>
    int? Points { get; set; }

    int? PointsPrice { get; set; }

    decimal Price { get; set; }

    int ProductGroupId { get; set; }

    PurchaseOptionType PurchaseOptions { get; set; }

    bool RestrictGuestSale { get; set; }

    bool RestrictSale { get; set; }

    bool StockAlert { get; set; }

    int StockAlertThreshold { get; set; }

    /// <summary>
    /// A decimal, while StockAlertThreshold is an int.
    /// </summary>
    decimal StockProductAmount { get; set; }

    bool StockTargetDifferentProduct { get; set; }

    int? StockTargetProductId { get; set; }

    ProductTimeModel TimeProduct { get; set; }
}
