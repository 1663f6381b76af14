namespace Gizmo.DAL.Entities
{
    public partial class RefundInvoicePayment : EntityBase
    {
        public decimal Amount { get; set; }
        public virtual UserOperator CreatedBy { get; set; }
        public int CreatedById { get; set; }
        public DateTime? CreatedTime { get; set; }
        public virtual DepositTransaction DepositTransaction { get; set; }
        public int InvoiceId { get; set; }
        public int InvoicePaymentId { get; set; }
        /// <summary>
        /// Null when no payment id is recorded. InvoicePaymentId is always present.
        /// </summary>
        public int? PaymentId { get; set; }
        /// <summary>
        /// DepositTransaction and PointTransaction have navigations but no id properties on this
        /// type.
        /// </summary>
        public virtual PointTransaction PointTransaction { get; set; }
        public virtual PaymentMethod RefundMethod { get; set; }
        public int RefundMethodId { get; set; }
        public virtual Register Register { get; set; }
        public int? RegisterId { get; set; }
        /// <summary>
        /// Register and shift may be null.
        /// </summary>
        public int? ShiftId { get; set; }
    }
}
