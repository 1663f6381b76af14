using MessagePack;
namespace Gizmo.Web.Api.Models;

/// <summary>
/// A product time usage availability as the web API returns it.
/// </summary>
[MessagePackObject(true)]
public class ProductTimeUsageAvailabilityModel
{
    public bool DateRange { get; set; }

    public List<ProductModelAvailabilityDay> DaysAvailable { get; set; }

    public DateTime EndDate { get; set; }

    public DateTime StartDate { get; set; }

    public bool TimeRange { get; set; }
}
