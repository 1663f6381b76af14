using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create a user order.
/// </summary>
[MessagePackObject(true)]
public class UserOrderModelCreate
{
    public List<UserOrderLineModel> OrderLines { get; set; }

    public int PreferredPaymentMethodId { get; set; }

    public string UserNote { get; set; }
}
