using Gizmo.PointOfService.Enums;

namespace Gizmo.PointOfService.Models
{
    /// <summary>
    /// One payment of a receipt.
    /// </summary>
    public class POSReceiptPaymentEntry
    {
        public FiscalPrinterPaymentMethods PaymentMethod { get; set; }

        public decimal Amount { get; set; }
    }
}
