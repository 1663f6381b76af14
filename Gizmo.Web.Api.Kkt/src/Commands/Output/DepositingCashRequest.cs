/*
 * Cash-deposit request that carries the device, the InnKkm and TaxVariant values, a decimal Amount
 * and the cashier name and VATIN.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Output
{
    using Gizmo.Web.Api.Kkt.Commands.Output.Common;

    internal sealed class DepositingCashRequest : CommandRequest
    {
        public override string Command { get; set; } = "DepositingCash";
        public int NumDevice { get; set; }
        public string InnKkm { get; set; } = string.Empty;
        public string TaxVariant { get; set; } = string.Empty;
        /// <summary>
        /// A decimal, so currency values keep exact fractional digits; 0 unless set.
        /// </summary>
        public decimal Amount { get; set; }
        public string CashierName { get; set; } = string.Empty;
        public string CashierVATIN { get; set; } = string.Empty;
    }
}
