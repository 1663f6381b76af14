namespace Gizmo.Web.Api.Models;

public class ProductModelAvailabilityDay
{
    public DayOfWeek Day { get; set; }

    public IEnumerable<ProductModelAvailabilityDayTime> DayTimesAvailable { get; set; }
}
