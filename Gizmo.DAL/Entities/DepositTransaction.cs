namespace Gizmo.DAL.Entities
{
    public partial class DepositTransaction : EntityBase
    {
        public decimal Amount { get; set; }
        /// <summary>
        /// Balance is stored on each transaction next to Amount.
        /// </summary>
        public decimal Balance { get; set; }
        /// <summary>
        /// CreatedBy is declared here directly; this class does not use CreatedByOperatorBase.
        /// </summary>
        public virtual UserOperator CreatedBy { get; set; }
        public int? CreatedById { get; set; }
        public DateTime CreatedTime { get; set; }
        public virtual Invoice Invoice { get; set; }
        /// <summary>
        /// Nullable, so a deposit transaction need not belong to an invoice.
        /// </summary>
        public int? InvoiceId { get; set; }
        public bool IsVoided { get; set; }
        public int ModifiedById { get; set; }
        public DateTime ModifiedTime { get; set; }
        public string Parameter { get; set; }
        public DateTime ProcessDateTime { get; set; }
        public virtual Register Register { get; set; }
        public int? RegisterId { get; set; }
        public int SecurityProfileId { get; set; }
        public string Session { get; set; }
        public int? ShiftId { get; set; }
        /// <summary>
        /// A raw int stored beside the typed Type below, so writers set both together.
        /// </summary>
        public int TransactionType { get; set; }
        public global::SharedLib.DepositTransactionType Type { get; set; }
        public virtual User User { get; set; }
        public int UserId { get; set; }
    }
}
