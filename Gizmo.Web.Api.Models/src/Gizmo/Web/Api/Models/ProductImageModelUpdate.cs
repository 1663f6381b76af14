namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update a product image.
/// </summary>
public class ProductImageModelUpdate
{
    public int Id { get; set; }

    public byte[] Image { get; set; }

    public int ProductId { get; set; }
}
