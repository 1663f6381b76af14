using Gizmo.PointOfService.Models;

namespace Gizmo.Companion.Messaging
{
    /// <summary>
    /// Prints the deposit Receipt.
    /// </summary>
    public class FiscalPrinterDepositCommandMessage : FiscalPrinterCommandMessageBase
    {
        /// <summary>
        /// Leaves Receipt null until it is set.
        /// </summary>
        public FiscalPrinterDepositCommandMessage()
        {
        }

        public FiscalPrinterDepositCommandMessage(POSDepositReceipt receipt)
        {
            Receipt = receipt;
        }

        /// <summary>
        /// The deposit document to print.
        /// </summary>
        public POSDepositReceipt Receipt { get; set; }
    }
}
