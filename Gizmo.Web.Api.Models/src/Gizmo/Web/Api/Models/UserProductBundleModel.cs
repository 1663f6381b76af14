using MessagePack;
namespace Gizmo.Web.Api.Models;

/// <summary>
/// A user product bundle as the web API returns it.
/// </summary>
[MessagePackObject(true)]
public class UserProductBundleModel
{
    public IEnumerable<UserProductBundledModel> BundledProducts { get; set; }
}
