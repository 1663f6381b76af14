namespace Gizmo.Web.Api.Kkt.Commands.Input
{
    using Gizmo.Web.Api.Kkt.Commands.Input.Common;

    /// <summary>
    /// Result of a card refund; only the common fields.
    /// </summary>
    internal sealed class ReturnPaymentByPaymentCardResponse : CommandResponse
    {
    }
}
