namespace Gizmo.Web.Api.Kkt.Commands.Input
{
    using Gizmo.Web.Api.Kkt.Commands.Input.Common;

    /// <summary>
    /// Result of the X report; only the common fields.
    /// </summary>
    internal sealed class XReportResponse : CommandResponse
    {
    }
}
