namespace Gizmo.Web.Api.Kkt.Commands.Input
{
    using Gizmo.Web.Api.Kkt.Commands.Input.Common;

    /// <summary>
    /// Result of a non-fiscal slip check; only the common fields.
    /// </summary>
    internal sealed class RegisterSlipCheckResponse : CommandResponse
    {
    }
}
