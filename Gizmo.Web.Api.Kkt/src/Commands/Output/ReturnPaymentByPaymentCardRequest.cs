/*
 * Card refund request that carries a decimal Amount and the UniversalID returned by an earlier
 * card payment reply.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Output
{
    using Gizmo.Web.Api.Kkt.Commands.Output.Common;

    internal sealed class ReturnPaymentByPaymentCardRequest : CommandRequest
    {
        public override string Command { get; set; } = "ReturnPaymentByPaymentCard";
        public int NumDevice { get; set; }
        public string InnKkm { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public string UniversalID { get; set; } = string.Empty;
    }
}
