namespace Gizmo.Web.Api.Models;

public class ProductImageModel
{
    public int Id { get; set; }

    /// <summary>
    /// Raw image bytes. A null array and an empty array are different values.
    /// </summary>
    public byte[] Image { get; set; }

    public int ProductId { get; set; }
}
