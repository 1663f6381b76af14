namespace Gizmo.DAL.Entities
{
    public partial class ProductOL : EntityBase
    {
        /// <summary>
        /// Cost and UnitCost may be null.
        /// </summary>
        public decimal? Cost { get; set; }
        public decimal DeliveredQuantity { get; set; }
        public DateTime? DeliveredTime { get; set; }
        public bool IsDelivered { get; set; }
        public global::SharedLib.OrderLinePayType PayType { get; set; }
        public int? Points { get; set; }
        public int PointsAward { get; set; }
        public int PointsTotal { get; set; }
        /// <summary>
        /// PreTaxTotal and TaxTotal are stored beside SubTotal and Tax. Nothing here keeps them
        /// consistent.
        /// </summary>
        public decimal PreTaxTotal { get; set; }
        public string ProductName { get; set; }
        public virtual ProductOrder ProductOrder { get; set; }
        public int ProductOrderId { get; set; }
        public decimal Quantity { get; set; }
        public int? RegisterId { get; set; }
        public int? ShiftId { get; set; }
        public decimal SubTotal { get; set; }
        public decimal Tax { get; set; }
        public decimal TaxRate { get; set; }
        public decimal TaxTotal { get; set; }
        public decimal Total { get; set; }
        public decimal? UnitCost { get; set; }
        public decimal UnitListPrice { get; set; }
        /// <summary>
        /// Nullable int here, but a non-null decimal on InvoiceLine, so copying needs a conversion.
        /// </summary>
        public int? UnitPointsListPrice { get; set; }
        public int UnitPointsPrice { get; set; }
        public decimal UnitPrice { get; set; }
        /// <summary>
        /// Required here, but nullable on InvoiceLine.
        /// </summary>
        public int UserId { get; set; }
    }
}
