using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create a user order line.
/// </summary>
[MessagePackObject(true)]
public class UserOrderLineModelCreate
{
    public int ProductId { get; set; }

    public int Quantity { get; set; }
}
