using Gizmo.Web.Api.Models.Abstractions;
using MessagePack;
using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A user order as the web API returns it.
/// </summary>
[MessagePackObject(true)]
public class UserOrderModel : IWebApiModel
{
    public DateTime? Date { get; set; }

    public int Id { get; set; }

    public UserOrderInvoiceModel? Invoice { get; set; }

    public List<UserOrderLineModel> OrderLines { get; set; }

    public int PointsTotal { get; set; }

    public OrderStatus Status { get; set; }

    public decimal Total { get; set; }

    public string UserNote { get; set; }
}
