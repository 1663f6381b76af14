namespace Gizmo.Web.Api.Models;

/// <summary>
/// This holds only the refund method id, which is 0 when unset.
/// </summary>
public class RefundOptions
{
    public int RefundMethodId { get; set; }
}
