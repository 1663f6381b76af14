namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create a product bundled.
/// </summary>
public class ProductBundledModelCreate
{
    public int ProductId { get; set; }

    public int Quantity { get; set; }

    public decimal UnitPrice { get; set; }
}
