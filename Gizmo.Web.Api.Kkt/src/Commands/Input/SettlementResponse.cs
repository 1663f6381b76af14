namespace Gizmo.Web.Api.Kkt.Commands.Input
{
    using Gizmo.Web.Api.Kkt.Commands.Input.Common;

    /// <summary>
    /// Result of the terminal's settlement; only the common fields.
    /// </summary>
    internal sealed class SettlementResponse : CommandResponse
    {
    }
}
