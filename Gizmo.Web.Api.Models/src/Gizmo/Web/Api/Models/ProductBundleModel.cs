namespace Gizmo.Web.Api.Models;

/// <summary>
/// Bundle settings of a bundle product.
/// </summary>
public class ProductBundleModel
{
    public bool SelfStock { get; set; }
}
