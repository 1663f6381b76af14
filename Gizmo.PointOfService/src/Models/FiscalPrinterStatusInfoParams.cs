using Gizmo.PointOfService.Enums;

namespace Gizmo.PointOfService.Models
{
    /// <summary>
    /// Values a driver reads to build a FiscalPrinterStatusInfo.
    /// </summary>
    public class FiscalPrinterStatusInfoParams
    {
        public FiscalPrinterShiftStatus ShiftStatus { get; set; }

        public FiscalPrinterReceiptStatus ReceiptStatus { get; set; }

        public int ShiftNumber { get; set; }
    }
}
