namespace Gizmo.Web.Api.Kkt.Commands.Input
{
    using Gizmo.Web.Api.Kkt.Commands.Input.Common;

    /// <summary>
    /// Result of the Z report; only the common fields.
    /// </summary>
    internal sealed class ZReportResponse : CommandResponse
    {
    }
}
