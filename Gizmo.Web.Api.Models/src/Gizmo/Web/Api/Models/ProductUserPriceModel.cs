namespace Gizmo.Web.Api.Models;

/// <summary>
/// A product user price as the web API returns it.
/// </summary>
public class ProductUserPriceModel
{
    public int Id { get; set; }

    public decimal? Price { get; set; }

    public int ProductId { get; set; }

    public int? UserGroupId { get; set; }
}
