namespace Gizmo.Web.Api.Kkt.Models.Output.Common.Enums;

/// <summary>
/// Shift state of the register (wire codes 1..3).
/// </summary>
public enum SessionState
{
    Closed = 1,
    Open = 2,
    Expired = 3,
}
