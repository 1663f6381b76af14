namespace Gizmo.PointOfService.Models
{
    /// <summary>
    /// A deposit (advance) receipt: one line for the whole deposit amount.
    /// </summary>
    public class POSDepositReceipt : POSReceiptWithCashier
    {
        public decimal DepositAmount { get; set; }
    }
}
