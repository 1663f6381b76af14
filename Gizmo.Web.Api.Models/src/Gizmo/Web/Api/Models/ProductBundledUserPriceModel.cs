namespace Gizmo.Web.Api.Models;

/// <summary>
/// A product bundled user price as the web API returns it.
/// </summary>
public class ProductBundledUserPriceModel
{
    public int BundledProductId { get; set; }

    public int Id { get; set; }

    public decimal? Price { get; set; }

    public int? UserGroupId { get; set; }
}
