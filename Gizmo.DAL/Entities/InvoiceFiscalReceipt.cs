namespace Gizmo.DAL.Entities
{
    public partial class InvoiceFiscalReceipt : EntityBase
    {
        /// <summary>
        /// A receipt row holds no shift or register navigation of its own. Only the fiscal receipt
        /// is reachable as an object; the rest are plain ids.
        /// </summary>
        public virtual FiscalReceipt FiscalReceipt { get; set; }
        public int InvoiceId { get; set; }
        /// <summary>
        /// Null when the receipt was not tied to a register.
        /// </summary>
        public int? RegisterId { get; set; }
        /// <summary>
        /// Null when no shift applies; the shift is held as an id only.
        /// </summary>
        public int? ShiftId { get; set; }
    }
}
