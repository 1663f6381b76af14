namespace Gizmo.DAL.Entities
{
    public partial class Refund : EntityBase
    {
        public decimal Amount { get; set; }
        public virtual UserOperator CreatedBy { get; set; }
        public int CreatedById { get; set; }
        public DateTime CreatedTime { get; set; }
        /// <summary>
        /// Null when the refund has no deposit transaction.
        /// </summary>
        public int? DepositTransactionId { get; set; }
        public virtual Payment Payment { get; set; }
        public int PaymentId { get; set; }
        public DateTime ProcessDateTime { get; set; }
        public virtual PaymentMethod RefundMethod { get; set; }
        public int RefundMethodId { get; set; }
        public virtual Register Register { get; set; }
        /// <summary>
        /// Register and shift are required here, unlike on most other money rows.
        /// </summary>
        public int RegisterId { get; set; }
        public int ShiftId { get; set; }
        public int UserId { get; set; }
    }
}
