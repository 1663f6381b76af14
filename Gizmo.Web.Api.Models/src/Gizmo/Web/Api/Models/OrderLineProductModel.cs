namespace Gizmo.Web.Api.Models;

/// <summary>
/// An order line product as the web API returns it.
/// </summary>
public class OrderLineProductModel
{
    public int ProductId { get; set; }
}
