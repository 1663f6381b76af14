using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// An order line as the web API returns it.
/// </summary>
public class OrderLineModel
{
    public int? BundleLineId { get; set; }

    public decimal? Cost { get; set; }
    /// <summary>
    /// A plain decimal, so it reads 0 when nothing is assigned, whatever IsCustomPrice says.
    /// </summary>
    public decimal CustomPrice { get; set; }

    /// <summary>
    /// Not nullable here, while OrderLineDeliveredStatusModel keeps its delivery fields nullable.
    /// </summary>
    public decimal DeliveredQuantity { get; set; }

    public OrderLineFixedTimeModel FixedTime { get; set; }
    public int Id { get; set; }
    public bool IsCustomPrice { get; set; }

    public bool IsDelivered { get; set; }

    public LineType LineType { get; set; }

    public string Mark { get; set; }
    public OrderLinePayType PayType { get; set; }

    public int PointsAwardTotal { get; set; }

    public int PointsTotal { get; set; }

    public decimal PreTaxTotal { get; set; }

    public OrderLineProductModel Product { get; set; }

    public string ProductName { get; set; }

    public decimal Quantity { get; set; }

    public decimal TaxRate { get; set; }

    public decimal TaxTotal { get; set; }

    public OrderLineProductModel TimeProduct { get; set; }

    public decimal Total { get; set; }

    public decimal? UnitCost { get; set; }

    /// <summary>
    /// UnitPointsAward is nullable, but UnitPointsPrice and both points totals are plain ints.
    /// </summary>
    public int? UnitPointsAward { get; set; }

    public int UnitPointsPrice { get; set; }

    public decimal UnitPrice { get; set; }
}
