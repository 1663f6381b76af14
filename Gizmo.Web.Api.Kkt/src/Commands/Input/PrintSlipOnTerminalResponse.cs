namespace Gizmo.Web.Api.Kkt.Commands.Input
{
    using Gizmo.Web.Api.Kkt.Commands.Input.Common;

    /// <summary>
    /// Result of printing the slip on the terminal; only the common fields.
    /// </summary>
    internal sealed class PrintSlipOnTerminalResponse : CommandResponse
    {
    }
}
