using Gizmo.PointOfService.Enums;

namespace Gizmo.PointOfService.Models
{
    /// <summary>
    /// What every receipt sent to a fiscal printer carries: the payments and the tax system.
    /// </summary>
    public abstract class POSReceiptBase
    {
        public List<POSReceiptPaymentEntry> Payments { get; set; } = new List<POSReceiptPaymentEntry>();

        public FiscalPrinterReceiptTypes ReceiptType { get; set; }

        public FiscalPrinterTaxSystemTypes TaxSystemType { get; set; }

        public FiscalPrinterVATSystem VATSystem { get; set; }

        /// <summary>
        /// Set when the buyer gets the receipt electronically (tag 1008).
        /// </summary>
        public ElectronicReceiptData ElectronicReceiptData { get; set; }

        /// <summary>
        /// Fiscal sign of the receipt a return reverses.
        /// </summary>
        public string ReturnedReceiptFiscalSign { get; set; }
    }
}
