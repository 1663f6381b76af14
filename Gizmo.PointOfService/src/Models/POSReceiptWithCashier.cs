namespace Gizmo.PointOfService.Models
{
    /// <summary>
    /// A receipt printed in a cashier's name.
    /// </summary>
    public abstract class POSReceiptWithCashier : POSReceiptBase
    {
        public FiscalPrinterCashier Cashier { get; set; }

        /// <summary>
        /// Name and INN of the cashier as printed on the receipt.
        /// </summary>
        public string CustomerCashierName { get; set; }

        public string CustomerCashierTin { get; set; }
    }
}
