using Gizmo.PointOfService.Models;

namespace Gizmo.Companion.Messaging
{
    /// <summary>
    /// Reply carrying the printer status, and the document printed with it when there was one.
    /// </summary>
    public class FiscalPrinterStatusResponseCommandMessage : CompanionCommandMessageBase
    {
        public FiscalPrinterStatusResponseCommandMessage()
        {
        }

        public FiscalPrinterStatusResponseCommandMessage(FiscalPrinterStatusInfo status, FiscalPrinterReceiptResult result)
        {
            Status = status;
            Result = result;
        }

        public FiscalPrinterStatusInfo Status { get; set; }

        public FiscalPrinterReceiptResult Result { get; set; }
    }
}
