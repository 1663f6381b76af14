using Gizmo.PointOfService.Enums;

namespace Gizmo.PointOfService.Models
{
    /// <summary>
    /// State of a fiscal printer: shift, open receipt and counters.
    /// </summary>
    public class FiscalPrinterStatusInfo
    {
        /// <summary>
        /// Leaves every field at its default: shift Closed, receipt closed, counters 0, date null.
        /// </summary>
        public FiscalPrinterStatusInfo()
        {
        }

        /// <summary>
        /// Copies only three values; LastReceiptNumber and ReceiptDate stay 0 and null.
        /// </summary>
        public FiscalPrinterStatusInfo(FiscalPrinterStatusInfoParams statusParams)
        {
            ShiftStatus = statusParams.ShiftStatus;
            ReceiptStatus = statusParams.ReceiptStatus;
            ShiftNumber = statusParams.ShiftNumber;
        }

        public FiscalPrinterShiftStatus ShiftStatus { get; set; }

        public FiscalPrinterReceiptStatus ReceiptStatus { get; set; }

        public int ShiftNumber { get; set; }

        public int LastReceiptNumber { get; set; }

        public DateTime? ReceiptDate { get; set; }
    }
}
