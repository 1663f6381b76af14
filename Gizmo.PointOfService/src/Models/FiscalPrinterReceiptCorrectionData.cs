using Gizmo.PointOfService.Enums;

namespace Gizmo.PointOfService.Models
{
    /// <summary>
    /// Basis of a correction receipt: the reason and the document that orders it.
    /// </summary>
    public class FiscalPrinterReceiptCorrectionData
    {
        public FiscalPrinterCorrectionReasons CorrectionReason { get; set; }

        public DateTime? DocumentDate { get; set; }

        public string DocumentNumber { get; set; }

        public FiscalPrinterTaxSystemTypes VATSystem { get; set; }
    }
}
