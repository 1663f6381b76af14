using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A user order invoice as the web API returns it.
/// </summary>
[MessagePackObject(true)]
public class UserOrderInvoiceModel
{
    public DateTime? CreatedTime { get; set; }

    public int Id { get; set; }

    public int PointsTotal { get; set; }

    public decimal Total { get; set; }

    public decimal UserDiscount { get; set; }

    public string UserNote { get; set; }

    public decimal UserTotalPrice { get; set; }
}
