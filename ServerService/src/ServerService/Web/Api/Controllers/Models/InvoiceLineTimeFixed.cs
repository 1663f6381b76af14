namespace ServerService.Web.Api.Controllers.Models
{
    /// <summary>
    /// This is a time line without a product or bundle link, only IsDepleted.
    /// </summary>
    public class InvoiceLineTimeFixed : InvoiceLine
    {
        public bool IsDepleted { get; set; }

        public int OrderLineId { get; set; }
    }
}
