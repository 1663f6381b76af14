namespace ServerService.Web.Api.Controllers.Models
{
    /// <summary>
    /// This is the shared base for product, session, time and fixed-time lines. Quantity is
    /// decimal, so fractional quantities are representable. Cost, UnitCost and Points are nullable,
    /// while the totals and unit prices always carry a value.
    /// </summary>
    public class InvoiceLine
    {
        public decimal? Cost { get; set; }

        public int? CreatedById { get; set; }

        public DateTime CreatedTime { get; set; }

        public int Id { get; set; }

        public int InvoiceId { get; set; }

        public bool IsDeleted { get; set; }

        public bool IsVoided { get; set; }

        public int ModifiedById { get; set; }

        public DateTime ModifiedTime { get; set; }

        public global::SharedLib.OrderLinePayType PayType { get; set; }

        public int? Points { get; set; }

        public int PointsAward { get; set; }

        public int PointsTotal { get; set; }

        public int PointsTransactionId { get; set; }

        public decimal PreTaxTotal { get; set; }

        public string ProductName { get; set; }

        public decimal Quantity { get; set; }

        public int? RegisterId { get; set; }

        public int? ShiftId { get; set; }

        public decimal TaxRate { get; set; }

        public decimal TaxTotal { get; set; }

        public decimal Total { get; set; }

        public decimal? UnitCost { get; set; }

        public decimal UnitListPrice { get; set; }

        public decimal UnitPointsListPrice { get; set; }

        public int UnitPointsPrice { get; set; }

        public decimal UnitPrice { get; set; }

        public int? UserId { get; set; }
    }
}
