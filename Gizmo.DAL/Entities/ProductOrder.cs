namespace Gizmo.DAL.Entities
{
    public partial class ProductOrder : EntityBase, IDeletable
    {
        /// <summary>
        /// Buyer is separate from the required UserId and may be null.
        /// </summary>
        public int? BuyerId { get; set; }
        public int CreatedById { get; set; }
        /// <summary>
        /// CreatedTime and DeliveredTime may be null, but ProcessDateTime is always set.
        /// </summary>
        public DateTime? CreatedTime { get; set; }
        public DateTime? DeliveredTime { get; set; }
        public virtual Host Host { get; set; }
        public int? HostId { get; set; }
        /// <summary>
        /// ISet backed by HashSet, so adding an item already present by equality leaves the set
        /// unchanged.
        /// </summary>
        public virtual ISet<Invoice> Invoices { get; set; } = new HashSet<Invoice>();
        /// <summary>
        /// IsDeleted, IsDelivered and IsVoided are independent flags, apart from Status.
        /// </summary>
        public bool IsDeleted { get; set; }
        public bool IsDelivered { get; set; }
        public bool IsVoided { get; set; }
        public int ModifiedById { get; set; }
        public DateTime ModifiedTime { get; set; }
        /// <summary>
        /// Lines are typed to the ProductOL base, so product, time, fixed-time and session lines
        /// share this one set.
        /// </summary>
        public virtual ISet<ProductOL> OrderLines { get; set; } = new HashSet<ProductOL>();
        /// <summary>
        /// Points total is stored alongside the money totals, not computed here.
        /// </summary>
        public int PointsTotal { get; set; }
        /// <summary>
        /// Null when no payment method is preferred.
        /// </summary>
        public int? PreferedPaymentMethodId { get; set; }
        public DateTime ProcessDateTime { get; set; }
        public decimal ProductAmount { get; set; }
        public virtual Register Register { get; set; }
        public int? RegisterId { get; set; }
        public int? ShiftId { get; set; }
        public global::SharedLib.OrderSource Source { get; set; }
        public global::SharedLib.OrderStatus Status { get; set; }
        public decimal SubTotal { get; set; }
        public decimal Tax { get; set; }
        /// <summary>
        /// SubTotal, Tax and Total are stored values, not derived here.
        /// </summary>
        public decimal Total { get; set; }
        public int UserId { get; set; }
        public string UserNote { get; set; }
    }
}
