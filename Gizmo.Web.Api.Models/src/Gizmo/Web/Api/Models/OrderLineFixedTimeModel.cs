using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// The fixed time an order line sells.
/// </summary>
public class OrderLineFixedTimeModel
{
    public FixedTimeQuantityType QuantityType { get; set; }
}
