using SharedLib;

namespace Gizmo.Web.Api.Models;

public class InvoiceModelLine
{
    public int? BundleLineId { get; set; }

    /// <summary>
    /// Cost and UnitCost are nullable, while UnitPrice and the totals are non-nullable decimals.
    /// </summary>
    public decimal? Cost { get; set; }

    public int Id { get; set; }

    public LineType LineType { get; set; }

    public OrderLinePayType PayType { get; set; }

    public int PointsAwardTotal { get; set; }

    public int PointsTotal { get; set; }

    public decimal PreTaxTotal { get; set; }

    public OrderLineProductModel Product { get; set; }

    public string ProductName { get; set; }

    /// <summary>
    /// Quantity is decimal, so fractional amounts such as 1.5 are representable.
    /// </summary>
    public decimal Quantity { get; set; }

    public decimal TaxRate { get; set; }

    public decimal TaxTotal { get; set; }

    public OrderLineProductModel TimeProduct { get; set; }

    public decimal Total { get; set; }

    public decimal? UnitCost { get; set; }

    public int? UnitPointsAward { get; set; }

    public int UnitPointsPrice { get; set; }

    public decimal UnitPrice { get; set; }
}
