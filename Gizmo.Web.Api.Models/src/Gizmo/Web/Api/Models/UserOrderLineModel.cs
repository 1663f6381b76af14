using MessagePack;
using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A user order line as the web API returns it.
/// </summary>
[MessagePackObject(true)]
public class UserOrderLineModel
{
    public Guid Guid { get; set; }

    public int Id { get; set; }

    public LineType LineType { get; set; }

    public OrderLinePayType PayType { get; set; }

    public int PointsAwardTotal { get; set; }
    public int PointsTotal { get; set; }

    public int ProductId { get; set; }

    public string ProductName { get; set; }

    public int Quantity { get; set; }

    public decimal Total { get; set; }
}
