using MessagePack;
namespace Gizmo.Web.Api.Models;

[MessagePackObject(true)]
public class ProductModelAvailabilityDayTime
{
    /// <summary>
    /// Both bounds are plain ints, and nothing here orders them or checks their range.
    /// </summary>
    public int EndSecond { get; set; }

    public int StartSecond { get; set; }
}
