namespace Gizmo.Web.Api.Kkt.Commands.Input
{
    using Gizmo.Web.Api.Kkt.Commands.Input.Common;

    /// <summary>
    /// Result of opening the drawer through the printer; only the common fields.
    /// </summary>
    internal sealed class PrintOpenCashDrawerResponse : CommandResponse
    {
    }
}
