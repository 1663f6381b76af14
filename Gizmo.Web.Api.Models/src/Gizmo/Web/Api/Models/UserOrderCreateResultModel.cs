using MessagePack;

namespace Gizmo.Web.Api.Models;

[MessagePackObject(true)]
public class UserOrderCreateResultModel
{
    public OrderFailReason FailReason { get; set; }

    /// <summary>
    /// Each entry pairs a line Guid with its availability check result.
    /// </summary>
    public List<UserOrderLineCreateResultModel> OrderLines { get; set; }

    public OrderResult Result { get; set; }
}
