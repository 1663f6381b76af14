using Gizmo.PointOfService.Models;

namespace Gizmo.Companion.Messaging
{
    /// <summary>
    /// Opens a shift for Cashier.
    /// </summary>
    public class FiscalPrinterOpenShiftCommandMessage : FiscalPrinterCommandMessageBase
    {
        /// <summary>
        /// Leaves Cashier null until it is set.
        /// </summary>
        public FiscalPrinterOpenShiftCommandMessage()
        {
        }

        public FiscalPrinterOpenShiftCommandMessage(FiscalPrinterCashier cashier)
        {
            Cashier = cashier;
        }

        /// <summary>
        /// The same cashier type as the close-shift command.
        /// </summary>
        public FiscalPrinterCashier Cashier { get; set; }
    }
}
