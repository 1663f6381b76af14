namespace Gizmo.DAL.Entities
{
    public partial class DepositPayment : CreatedByOperatorBase
    {
        public DateTime? CreatedTime { get; set; }
        public virtual DepositTransaction DepositTransaction { get; set; }
        public int DepositTransactionId { get; set; }
        /// <summary>
        /// FiscalReceiptId is nullable, and its status is kept as text.
        /// </summary>
        public int? FiscalReceiptId { get; set; }
        public string FiscalReceiptStatus { get; set; }
        /// <summary>
        /// The flag is stored beside the Voids collection, so writers keep the two in step.
        /// </summary>
        public bool IsVoided { get; set; }
        public int ModifiedById { get; set; }
        public DateTime ModifiedTime { get; set; }
        public virtual Payment Payment { get; set; }
        /// <summary>
        /// Payment and DepositTransaction are both required keys.
        /// </summary>
        public int PaymentId { get; set; }
        public global::SharedLib.RefundStatus RefundStatus { get; set; }
        public decimal RefundedAmount { get; set; }
        public int? RegisterId { get; set; }
        public int? ShiftId { get; set; }
        public decimal Tax { get; set; }
        public int UserId { get; set; }
        public virtual ICollection<VoidDepositPayment> Voids { get; set; } = new HashSet<VoidDepositPayment>();
    }
}
