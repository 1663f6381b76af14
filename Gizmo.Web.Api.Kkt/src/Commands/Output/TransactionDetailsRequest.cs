/*
 * Transaction details request. It names a card operation by Amount, CardNumber, ReceiptNumber,
 * RRNCode and AuthorizationCode, all of them empty or 0 unless set.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Output
{
    using Gizmo.Web.Api.Kkt.Commands.Output.Common;

    internal sealed class TransactionDetailsRequest : CommandRequest
    {
        public override string Command { get; set; } = "TransactionDetails";
        public int NumDevice { get; set; }
        public string InnKkm { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public string CardNumber { get; set; } = string.Empty;
        public string ReceiptNumber { get; set; } = string.Empty;
        public string RRNCode { get; set; } = string.Empty;
        public string AuthorizationCode { get; set; } = string.Empty;
    }
}
