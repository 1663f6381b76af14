namespace Gizmo.Web.Api.Models;

/// <summary>
/// A user product bundle as the web API returns it.
/// </summary>
public class UserProductBundleModel
{
    public string BundledProducts { get; set; }
}
