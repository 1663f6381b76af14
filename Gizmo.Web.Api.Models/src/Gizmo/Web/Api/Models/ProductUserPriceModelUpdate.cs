using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update a product user price.
/// </summary>
public class ProductUserPriceModelUpdate
{
    public int Id { get; set; }

    public bool IsEnabled { get; set; }

    public int PointsPrice { get; set; }

    public decimal Price { get; set; }

    public int ProductId { get; set; }

    public PurchaseOptionType? PurchaseOptions { get; set; }

    public int UserGroupId { get; set; }

    public int UserId { get; set; }
}
