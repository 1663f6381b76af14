namespace Gizmo.DAL.Entities
{
    public partial class InvoiceLineSession : InvoiceLine, IOrderLineReference
    {
        /// <summary>
        /// Session lines derive from InvoiceLine directly and so carry no bundle or stock fields.
        /// </summary>
        public virtual ProductOLSession OrderLine { get; set; }
        public int OrderLineId { get; set; }
        /// <summary>
        /// Required: each session line belongs to one usage session.
        /// </summary>
        public int UsageSessionId { get; set; }
    }
}
