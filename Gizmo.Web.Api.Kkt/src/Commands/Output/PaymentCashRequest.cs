/*
 * Cash-payment request that carries the device, the InnKkm and TaxVariant values, a decimal Amount
 * and the cashier name and VATIN, the same fields as DepositingCashRequest.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Output
{
    using Gizmo.Web.Api.Kkt.Commands.Output.Common;

    internal sealed class PaymentCashRequest : CommandRequest
    {
        public override string Command { get; set; } = "PaymentCash";
        public int NumDevice { get; set; }
        public string InnKkm { get; set; } = string.Empty;
        public string TaxVariant { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public string CashierName { get; set; } = string.Empty;
        public string CashierVATIN { get; set; } = string.Empty;
    }
}
