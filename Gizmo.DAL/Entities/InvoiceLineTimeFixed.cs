namespace Gizmo.DAL.Entities
{
    public partial class InvoiceLineTimeFixed : InvoiceLineExtended, IOrderLineReference
    {
        public bool IsDepleted { get; set; }
        /// <summary>
        /// Typed to the fixed-time order line. Unlike InvoiceLineTime, this type has no product
        /// navigation.
        /// </summary>
        public virtual ProductOLTimeFixed OrderLine { get; set; }
        public int OrderLineId { get; set; }
        /// <summary>
        /// Starts empty rather than null on construction.
        /// </summary>
        public virtual ICollection<Usage> Usages { get; set; } = new HashSet<Usage>();
    }
}
