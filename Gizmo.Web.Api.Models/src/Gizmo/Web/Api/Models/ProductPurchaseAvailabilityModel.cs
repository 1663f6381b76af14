using MessagePack;
namespace Gizmo.Web.Api.Models;

/// <summary>
/// A product purchase availability as the web API returns it.
/// </summary>
[MessagePackObject(true)]
public class ProductPurchaseAvailabilityModel
{
    public bool DateRange { get; set; }

    public List<ProductModelAvailabilityDay> DaysAvailable { get; set; }

    public DateTime EndDate { get; set; }

    public DateTime StartDate { get; set; }

    public bool TimeRange { get; set; }
}
