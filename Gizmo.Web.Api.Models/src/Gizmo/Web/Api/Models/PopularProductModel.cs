using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A popular product as the web API returns it.
/// </summary>
[MessagePackObject(true)]
public class PopularProductModel
{
    public int Id { get; set; }

    public int TotalPurchases { get; set; }
}
