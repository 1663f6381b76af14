namespace Gizmo.Web.Api.Kkt.Commands.Input
{
    using Gizmo.Web.Api.Kkt.Commands.Input.Common;

    /// <summary>
    /// Result of the line-length print; only the common fields.
    /// </summary>
    internal sealed class PrintLineLengthResponse : CommandResponse
    {
    }
}
