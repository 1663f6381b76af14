using MessagePack;
namespace Gizmo.Web.Api.Models;

/// <summary>
/// Keys are written as property names, so renaming a property changes the serialized format.
/// </summary>
[MessagePackObject(true)]
public class ProductModelAvailabilityDay
{
    public DayOfWeek Day { get; set; }

    public IEnumerable<ProductModelAvailabilityDayTime> DayTimesAvailable { get; set; }
}
