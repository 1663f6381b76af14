namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update a product bundled user price.
/// </summary>
public class ProductBundledUserPriceModelUpdate
{
    public int BundledProductId { get; set; }

    public int Id { get; set; }

    public decimal Price { get; set; }

    public int UserGroupId { get; set; }
}
