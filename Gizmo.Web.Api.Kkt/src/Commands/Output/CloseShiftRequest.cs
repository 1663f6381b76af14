/*
 * Close-shift request. It names the device by NumDevice and IdDevice and carries the InnKkm and
 * TaxVariant values and the cashier name and VATIN. NotPrint is a flag that is false by default.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Output
{
    using Gizmo.Web.Api.Kkt.Commands.Output.Common;

    internal sealed class CloseShiftRequest : CommandRequest
    {
        /// <summary>
        /// The command name is a fixed literal default. Overwriting it sends a different command
        /// with this payload.
        /// </summary>
        public override string Command { get; set; } = "CloseShift";
        public int NumDevice { get; set; }
        public string InnKkm { get; set; } = string.Empty;
        public string TaxVariant { get; set; } = string.Empty;
        public string CashierName { get; set; } = string.Empty;
        public string CashierVATIN { get; set; } = string.Empty;
        public string IdDevice { get; set; } = string.Empty;
        /// <summary>
        /// Unless set, NotPrint is false.
        /// </summary>
        public bool NotPrint { get; set; }
    }
}
