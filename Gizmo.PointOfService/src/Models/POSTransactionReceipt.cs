using Gizmo.PointOfService.Enums.FiscalPrinters;

namespace Gizmo.PointOfService.Models
{
    /// <summary>
    /// A cash-in or cash-out receipt of a register transaction.
    /// </summary>
    public class POSTransactionReceipt : POSReceiptBase
    {
        public FiscalPrinterTransactionTypes Type { get; set; }

        public decimal Amount { get; set; }

        /// <summary>
        /// Text of the transaction; must not be blank.
        /// </summary>
        public string Content { get; set; }
    }
}
