namespace Gizmo.Web.Api.Model;

/// <summary>
/// Has no members, so it serializes as an empty object.
/// </summary>
public class StageVirtualPayment
{
}
