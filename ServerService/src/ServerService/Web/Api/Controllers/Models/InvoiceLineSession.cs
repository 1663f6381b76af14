namespace ServerService.Web.Api.Controllers.Models
{
    /// <summary>
    /// This ties a line to a usage session through UsageSessionId.
    /// </summary>
    public class InvoiceLineSession : InvoiceLine
    {
        public int OrderLineId { get; set; }

        public int UsageSessionId { get; set; }
    }
}
