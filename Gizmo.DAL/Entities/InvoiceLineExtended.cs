namespace Gizmo.DAL.Entities
{
    public partial class InvoiceLineExtended : InvoiceLine
    {
        /// <summary>
        /// The bundle parent is always a product line, whatever the type of this line.
        /// </summary>
        public virtual InvoiceLineProduct BundleLine { get; set; }
        public int? BundleLineId { get; set; }
        public virtual StockTransaction StockReturnTransaction { get; set; }
        public int? StockReturnTransactionId { get; set; }
        /// <summary>
        /// Only the id lives here. The StockTransaction navigation is declared on the product and
        /// time subclasses, and the fixed-time line has none.
        /// </summary>
        public int? StockTransactionId { get; set; }
    }
}
