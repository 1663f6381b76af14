namespace Gizmo.DAL.Entities
{
    public partial class Shift : EntityBase
    {
        /// <summary>
        /// CreatedBy, EndedBy and Operator are three separate operator links, each with its own id
        /// column.
        /// </summary>
        public virtual UserOperator CreatedBy { get; set; }
        public int CreatedById { get; set; }
        public DateTime CreatedTime { get; set; }
        /// <summary>
        /// Every collection starts as an empty set, so items can be added to a new shift without a
        /// null check.
        /// </summary>
        public virtual ICollection<DepositPayment> DepositPayments { get; set; } = new HashSet<DepositPayment>();
        /// <summary>
        /// EndTime and EndedById are nullable, unlike the creation fields, so a shift row can exist
        /// before it has an end.
        /// </summary>
        public DateTime? EndTime { get; set; }
        public virtual UserOperator EndedBy { get; set; }
        public int? EndedById { get; set; }
        public bool IsActive { get; set; }
        public bool IsEnding { get; set; }
        public virtual UserOperator Operator { get; set; }
        public int OperatorId { get; set; }
        public virtual ICollection<Payment> Payments { get; set; } = new HashSet<Payment>();
        public virtual ICollection<Refund> Refunds { get; set; } = new HashSet<Refund>();
        public virtual Register Register { get; set; }
        public int RegisterId { get; set; }
        public virtual ICollection<RegisterTransaction> RegisterTransactions { get; set; } = new HashSet<RegisterTransaction>();
        public virtual ICollection<ShiftCount> ShiftCounts { get; set; } = new HashSet<ShiftCount>();
        public DateTime Start { get; set; }
        public decimal StartCash { get; set; }
    }
}
