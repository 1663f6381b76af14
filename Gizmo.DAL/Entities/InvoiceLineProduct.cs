namespace Gizmo.DAL.Entities
{
    public partial class InvoiceLineProduct : InvoiceLineExtended, IOrderLineReference
    {
        /// <summary>
        /// Typed to the product order line, so a product invoice line cannot point at a time or
        /// session order line.
        /// </summary>
        public virtual ProductOLProduct OrderLine { get; set; }
        /// <summary>
        /// Required, so every product invoice line has exactly one order line.
        /// </summary>
        public int OrderLineId { get; set; }
        public virtual ProductBase Product { get; set; }
        public int ProductId { get; set; }
        public virtual StockTransaction StockTransaction { get; set; }
    }
}
