namespace Gizmo.PointOfService.Models
{
    /// <summary>
    /// A sale or return receipt: its lines, payments and total.
    /// </summary>
    public class POSReceipt : POSReceiptBase
    {
        public List<POSReceiptItemEntry> Items { get; set; } = new List<POSReceiptItemEntry>();

        /// <summary>
        /// Receipt total that the payments must cover.
        /// </summary>
        public decimal AmountTotal { get; set; }

        /// <summary>
        /// False sends the receipt electronically only.
        /// </summary>
        public bool Print { get; set; } = true;

        /// <summary>
        /// Buyer's e-mail or phone number; an '@' marks an e-mail.
        /// </summary>
        public string CustomerContactInfo { get; set; }
    }
}
