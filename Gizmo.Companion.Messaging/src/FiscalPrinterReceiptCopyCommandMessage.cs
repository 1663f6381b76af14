namespace Gizmo.Companion.Messaging
{
    /// <summary>
    /// Prints a copy of receipt ReceiptNumber.
    /// </summary>
    public class FiscalPrinterReceiptCopyCommandMessage : FiscalPrinterCommandMessageBase
    {
        /// <summary>
        /// Leaves ReceiptNumber at 0.
        /// </summary>
        public FiscalPrinterReceiptCopyCommandMessage()
        {
        }

        public FiscalPrinterReceiptCopyCommandMessage(int receiptNumber)
        {
            ReceiptNumber = receiptNumber;
        }

        /// <summary>
        /// The number of a receipt that has already been printed.
        /// </summary>
        public int ReceiptNumber { get; set; }
    }
}
