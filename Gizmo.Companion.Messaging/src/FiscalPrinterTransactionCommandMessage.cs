using Gizmo.PointOfService.Models;

namespace Gizmo.Companion.Messaging
{
    /// <summary>
    /// Prints the cash transaction Receipt.
    /// </summary>
    public class FiscalPrinterTransactionCommandMessage : FiscalPrinterCommandMessageBase
    {
        /// <summary>
        /// Leaves Receipt null until it is set.
        /// </summary>
        public FiscalPrinterTransactionCommandMessage()
        {
        }

        public FiscalPrinterTransactionCommandMessage(POSTransactionReceipt receipt)
        {
            Receipt = receipt;
        }

        /// <summary>
        /// The cash transaction document to print.
        /// </summary>
        public POSTransactionReceipt Receipt { get; set; }
    }
}
