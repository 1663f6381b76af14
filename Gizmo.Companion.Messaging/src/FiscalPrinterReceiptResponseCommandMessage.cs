using Gizmo.PointOfService.Models;

namespace Gizmo.Companion.Messaging
{
    /// <summary>
    /// Reply carrying the result of a printed document.
    /// </summary>
    public class FiscalPrinterReceiptResponseCommandMessage : CompanionCommandMessageBase
    {
        public FiscalPrinterReceiptResponseCommandMessage()
        {
        }

        public FiscalPrinterReceiptResponseCommandMessage(FiscalPrinterReceiptResult result)
        {
            Result = result;
        }

        public FiscalPrinterReceiptResult Result { get; set; }
    }
}
