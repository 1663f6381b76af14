namespace ServerService.Web.Api.Controllers.Models
{
    /// <summary>
    /// BundleLineId is nullable, unlike the other ids on this line.
    /// </summary>
    public class InvoiceLineProduct : InvoiceLine
    {
        public int? BundleLineId { get; set; }

        public int OrderLineId { get; set; }

        public int ProductId { get; set; }

        public int StockReturnTransactionId { get; set; }

        public int StockTransactionId { get; set; }
    }
}
