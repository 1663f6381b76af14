/*
 * Open-shift request with the same fields as CloseShiftRequest: device number and IdDevice,
 * InnKkm, TaxVariant, cashier name and VATIN, and NotPrint.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Output
{
    using Gizmo.Web.Api.Kkt.Commands.Output.Common;

    internal sealed class OpenShiftRequest : CommandRequest
    {
        public override string Command { get; set; } = "OpenShift";
        public int NumDevice { get; set; }
        public string InnKkm { get; set; } = string.Empty;
        public string TaxVariant { get; set; } = string.Empty;
        /// <summary>
        /// Both NumDevice and IdDevice are sent; this type does not check that they agree.
        /// </summary>
        public string IdDevice { get; set; } = string.Empty;
        public string CashierName { get; set; } = string.Empty;
        public string CashierVATIN { get; set; } = string.Empty;
        public bool NotPrint { get; set; }
    }
}
