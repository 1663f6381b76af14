using Gizmo.PointOfService.Models;

namespace Gizmo.Companion.Messaging
{
    /// <summary>
    /// Closes the shift for Cashier.
    /// </summary>
    public class FiscalPrinterCloseShiftCommandMessage : FiscalPrinterCommandMessageBase
    {
        /// <summary>
        /// Leaves Cashier null until it is set.
        /// </summary>
        public FiscalPrinterCloseShiftCommandMessage()
        {
        }

        public FiscalPrinterCloseShiftCommandMessage(FiscalPrinterCashier cashier)
        {
            Cashier = cashier;
        }

        /// <summary>
        /// The same cashier type as the open-shift command.
        /// </summary>
        public FiscalPrinterCashier Cashier { get; set; }
    }
}
