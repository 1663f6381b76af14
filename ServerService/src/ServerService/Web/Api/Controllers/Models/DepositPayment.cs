namespace ServerService.Web.Api.Controllers.Models
{
    /// <summary>
    /// The creation fields are nullable while the modification fields are not. Readers must handle
    /// null creation data.
    /// </summary>
    public class DepositPayment
    {
        public int? CreatedById { get; set; }

        public DateTime? CreatedTime { get; set; }

        public int DepositTransactionId { get; set; }

        public int Id { get; set; }

        public int ModifiedById { get; set; }

        public DateTime ModifiedTime { get; set; }

        public int PaymentId { get; set; }

        public int? RegisterId { get; set; }

        public int? ShiftId { get; set; }

        public int UserId { get; set; }
    }
}
