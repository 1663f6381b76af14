namespace Gizmo.DAL.Entities
{
    public partial class UsageSession : EntityBase
    {
        /// <summary>
        /// CurrentUsageId is nullable, so a session can have no current usage.
        /// </summary>
        public double CurrentSecond { get; set; }
        public virtual UsageUserSession CurrentUsage { get; set; }
        public int? CurrentUsageId { get; set; }
        public virtual Invoice Invoice { get; set; }
        /// <summary>
        /// Both collections start empty, so a new session needs no null check before adding to
        /// them.
        /// </summary>
        public virtual ICollection<InvoiceLine> InvoiceLines { get; set; } = new HashSet<InvoiceLine>();
        public bool IsActive { get; set; }
        public decimal MinimumFee { get; set; }
        /// <summary>
        /// The second counters are doubles, while the fees and totals are decimals.
        /// </summary>
        public double NegativeSeconds { get; set; }
        public decimal RatesTotal { get; set; }
        public decimal StartFee { get; set; }
        public virtual ICollection<Usage> Usage { get; set; } = new HashSet<Usage>();
        public virtual User User { get; set; }
        public int UserId { get; set; }
    }
}
