namespace Gizmo.DAL.Entities
{
    public partial class InvoiceLineTime : InvoiceLineExtended, IOrderLineReference
    {
        public int? BillTimeFixedId { get; set; }
        /// <summary>
        /// Depletion is tracked per line, apart from IsDeleted and IsVoided on the base.
        /// </summary>
        public bool IsDepleted { get; set; }
        public virtual ProductOLTime OrderLine { get; set; }
        public int OrderLineId { get; set; }
        /// <summary>
        /// Null when the line did not come from a package purchase.
        /// </summary>
        public int? PackageTimePurchaseId { get; set; }
        /// <summary>
        /// Always holds a value, unlike PeriodExpires, which may be null.
        /// </summary>
        public DateTime PackageTime { get; set; }
        public DateTime? PeriodExpires { get; set; }
        public virtual ProductTime Product { get; set; }
        public int ProductTimeId { get; set; }
        public virtual StockTransaction StockTransaction { get; set; }
        public global::SharedLib.ChargeType Type { get; set; }
        /// <summary>
        /// Starts as an empty set, so a new instance never has a null collection unless the setter
        /// assigns one.
        /// </summary>
        public virtual ICollection<Usage> Usages { get; set; } = new HashSet<Usage>();
    }
}
