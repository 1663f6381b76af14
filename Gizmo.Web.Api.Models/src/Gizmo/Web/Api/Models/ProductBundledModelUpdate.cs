namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update a product bundled.
/// </summary>
public class ProductBundledModelUpdate
{
    public int Id { get; set; }

    public int ProductId { get; set; }

    public int Quantity { get; set; }

    public decimal UnitPrice { get; set; }
}
