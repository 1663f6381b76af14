using Gizmo.PointOfService.Enums;

namespace Gizmo.PointOfService.Models
{
    /// <summary>
    /// What a printed fiscal document returns.
    /// </summary>
    public class FiscalPrinterReceiptResult
    {
        public int ReceiptNumber { get; set; }

        /// <summary>
        /// Null when no document number is reported; ShiftNumber below is text, not a number.
        /// </summary>
        public int? DocumentNumber { get; set; }

        public string ShiftNumber { get; set; }

        public string FiscalSign { get; set; }

        /// <summary>
        /// Stays None (0) unless it is set to Printed.
        /// </summary>
        public FiscalPrinterReceiptStates ReceiptState { get; set; }
    }
}
