namespace Gizmo.Web.Api.Models;

public class ProductModelAvailabilityDayTime
{
    public int EndSecond { get; set; }

    public int StartSecond { get; set; }
}
