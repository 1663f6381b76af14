namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create a product image.
/// </summary>
public class ProductImageModelCreate
{
    public byte[] Image { get; set; }
}
