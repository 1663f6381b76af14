namespace ServerService.Web.Api.Controllers.Models
{
    /// <summary>
    /// This adds IsDepleted and a nullable BundleLineId to the time-product link.
    /// </summary>
    public class InvoiceLineTime : InvoiceLine
    {
        public int? BundleLineId { get; set; }

        public bool IsDepleted { get; set; }

        public int OrderLineId { get; set; }

        public int ProductTimeId { get; set; }

        public int StockReturnTransactionId { get; set; }

        public int StockTransactionId { get; set; }
    }
}
