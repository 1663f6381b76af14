namespace Gizmo.Web.Api.Kkt.Commands.Input
{
    using Gizmo.Web.Api.Kkt.Commands.Input.Common;

    /// <summary>
    /// Result of a cash withdrawal; only the common fields.
    /// </summary>
    internal sealed class PaymentCashResponse : CommandResponse
    {
        public int CheckNumber { get; set; }
    }
}
