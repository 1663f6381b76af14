namespace Gizmo.Web.Api.Models;

/// <summary>
/// A product tax as the web API returns it.
/// </summary>
public class ProductTaxModel
{
    public int Id { get; set; }

    public bool IsEnabled { get; set; }

    public int ProductId { get; set; }

    public int TaxId { get; set; }

    public int UseOrder { get; set; }
}
