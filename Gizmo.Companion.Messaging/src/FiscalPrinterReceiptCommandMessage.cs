using Gizmo.PointOfService.Models;

namespace Gizmo.Companion.Messaging
{
    /// <summary>
    /// Prints Receipt.
    /// </summary>
    public class FiscalPrinterReceiptCommandMessage : FiscalPrinterCommandMessageBase
    {
        /// <summary>
        /// Leaves Receipt null until it is set.
        /// </summary>
        public FiscalPrinterReceiptCommandMessage()
        {
        }

        public FiscalPrinterReceiptCommandMessage(POSReceipt receipt)
        {
            Receipt = receipt;
        }

        /// <summary>
        /// The receipt document to print.
        /// </summary>
        public POSReceipt Receipt { get; set; }
    }
}
