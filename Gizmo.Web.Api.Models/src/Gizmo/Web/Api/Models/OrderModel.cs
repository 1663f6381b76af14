using Gizmo.Web.Api.Models.Abstractions;
using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// An order as the web API returns it.
/// </summary>
public class OrderModel : IWebApiModel
{
    public DateTime? Date { get; set; }

    /// <summary>
    /// HostId, RegisterId and ShiftId are nullable. OperatorId and UserId are plain ints defaulting
    /// to 0.
    /// </summary>
    public int? HostId { get; set; }

    public int Id { get; set; }

    public InvoiceModel? Invoice { get; set; }

    public bool IsDelivered { get; set; }

    public int OperatorId { get; set; }

    /// <summary>
    /// Not initialized here, so it stays null until assigned.
    /// </summary>
    public List<OrderLineModel> OrderLines { get; set; }

    public int PointsTotal { get; set; }

    public int? RegisterId { get; set; }

    public int? ShiftId { get; set; }

    public OrderStatus Status { get; set; }

    public decimal SubTotal { get; set; }

    public decimal TaxTotal { get; set; }

    public decimal Total { get; set; }

    public int UserId { get; set; }

    public string UserNote { get; set; }
}
