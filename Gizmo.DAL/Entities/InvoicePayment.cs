namespace Gizmo.DAL.Entities
{
    public partial class InvoicePayment : EntityBase
    {
        /// <summary>
        /// Amount, CreditAmount and RefundedAmount are kept as separate figures. RefundStatus
        /// records refund progress apart from the amount.
        /// </summary>
        public decimal Amount { get; set; }
        public virtual UserOperator CreatedBy { get; set; }
        /// <summary>
        /// Creator and creation time may be null, but ModifiedById and ModifiedTime are required.
        /// </summary>
        public int? CreatedById { get; set; }
        public DateTime? CreatedTime { get; set; }
        public decimal CreditAmount { get; set; }
        public virtual Invoice Invoice { get; set; }
        public int InvoiceId { get; set; }
        public int ModifiedById { get; set; }
        public DateTime ModifiedTime { get; set; }
        public virtual Payment Payment { get; set; }
        public int PaymentId { get; set; }
        public global::SharedLib.RefundStatus RefundStatus { get; set; }
        public decimal RefundedAmount { get; set; }
        public virtual Register Register { get; set; }
        /// <summary>
        /// Register has both a navigation and an id. Shift is held as an id only.
        /// </summary>
        public int? RegisterId { get; set; }
        public int? ShiftId { get; set; }
        public virtual User User { get; set; }
        /// <summary>
        /// Null when the payment is not tied to a user.
        /// </summary>
        public int? UserId { get; set; }
    }
}
