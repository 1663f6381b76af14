using Gizmo.PointOfService.Enums;
using Gizmo.PointOfService.Enums.FiscalPrinters;

namespace Gizmo.PointOfService.Models
{
    /// <summary>
    /// What a driver needs to open a receipt.
    /// </summary>
    public class FiscalPrinterOpenReceiptData
    {
        public FiscalPrinterReceiptTypes ReceiptType { get; set; }

        public FiscalPrinterTaxSystemTypes TaxSystemType { get; set; }

        public ElectronicReceiptData ElectronicReceiptData { get; set; }

        public string ReturnedReceiptFiscalSign { get; set; }

        public bool IsReturnDeposit { get; set; }

        /// <summary>
        /// Set when the receipt is a correction.
        /// </summary>
        public FiscalPrinterReceiptCorrectionTypes? ReceiptCorrectionType { get; set; }
    }
}
