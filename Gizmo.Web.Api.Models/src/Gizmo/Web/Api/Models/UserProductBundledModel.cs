using MessagePack;
namespace Gizmo.Web.Api.Models;

/// <summary>
/// A user product bundled as the web API returns it.
/// </summary>
[MessagePackObject(true)]
public class UserProductBundledModel
{
    public int ProductId { get; set; }

    public decimal Quantity { get; set; }
}
