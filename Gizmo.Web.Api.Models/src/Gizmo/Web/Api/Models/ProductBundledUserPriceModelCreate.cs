namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create a product bundled user price.
/// </summary>
public class ProductBundledUserPriceModelCreate
{
    public decimal Price { get; set; }

    public int UserGroupId { get; set; }
}
