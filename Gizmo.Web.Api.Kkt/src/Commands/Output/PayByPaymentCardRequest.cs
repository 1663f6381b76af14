/*
 * Card-payment request for a decimal Amount. Its reply, PayByPaymentCardResponse, returns the
 * UniversalID that reversal and return requests reuse.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Output
{
    using Gizmo.Web.Api.Kkt.Commands.Output.Common;

    internal sealed class PayByPaymentCardRequest : CommandRequest
    {
        public override string Command { get; set; } = "PayByPaymentCard";
        public int NumDevice { get; set; }
        public string InnKkm { get; set; } = string.Empty;
        public decimal Amount { get; set; }
    }
}
