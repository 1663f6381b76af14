namespace ServerService.Web.Api.Controllers.Models
{
    /// <summary>
    /// RegisterId and ShiftId are nullable, so a void can be recorded without either.
    /// </summary>
    public class VoidInvoice
    {
        public int? CreatedById { get; set; }

        public DateTime? CreatedTime { get; set; }

        public int Id { get; set; }

        public int InvoiceId { get; set; }

        public int? RegisterId { get; set; }

        public int? ShiftId { get; set; }
    }
}
