using MessagePack;

namespace Gizmo.Web.Api.Models;

[MessagePackObject(true)]
public class UserOrderLineCreateResultModel
{
    /// <summary>
    /// Guid ties the availability result to an order line.
    /// </summary>
    public Guid Guid { get; set; }

    public UserProductAvailabilityCheckResult Result { get; set; }
}
