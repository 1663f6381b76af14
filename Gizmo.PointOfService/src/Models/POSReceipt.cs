using Gizmo.PointOfService.Enums;

namespace Gizmo.PointOfService.Models
{
    /// <summary>
    /// A sale or return receipt: its lines, payments and total.
    /// </summary>
    public class POSReceipt : POSReceiptWithCashier
    {
        public List<POSReceiptItemEntry> Items { get; set; } = new List<POSReceiptItemEntry>();

        public POSReceiptOperationType OperationType { get; set; }

        /// <summary>
        /// Receipt total that the payments must cover.
        /// </summary>
        public decimal AmountTotal { get; set; }

        public decimal AmountCash { get; set; }

        public decimal AmountCard { get; set; }

        public decimal DiscountCash { get; set; }

        /// <summary>
        /// False sends the receipt electronically only.
        /// </summary>
        public bool Print { get; set; } = true;
    }
}
