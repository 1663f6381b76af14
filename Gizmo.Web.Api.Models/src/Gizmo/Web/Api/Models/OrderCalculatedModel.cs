namespace Gizmo.Web.Api.Models;

/// <summary>
/// An order calculated as the web API returns it.
/// </summary>
public class OrderCalculatedModel
{
    public List<OrderLineModel> OrderLines { get; set; }

    public int PointsTotal { get; set; }

    public decimal SubTotal { get; set; }

    public decimal TaxTotal { get; set; }

    public decimal Total { get; set; }
}
