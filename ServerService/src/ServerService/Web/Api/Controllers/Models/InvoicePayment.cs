namespace ServerService.Web.Api.Controllers.Models
{
    /// <summary>
    /// RefundedAmount sits beside Amount, so a partial refund can be represented. CreatedById,
    /// CreatedTime and UserId may be null.
    /// </summary>
    public class InvoicePayment
    {
        public decimal Amount { get; set; }

        public int? CreatedById { get; set; }

        public DateTime? CreatedTime { get; set; }

        public int Id { get; set; }

        public int InvoiceId { get; set; }

        public int ModifiedById { get; set; }

        public DateTime ModifiedTime { get; set; }

        public int PaymentId { get; set; }

        public global::SharedLib.RefundStatus RefundStatus { get; set; }

        public decimal RefundedAmount { get; set; }

        public int? RegisterId { get; set; }

        public int? ShiftId { get; set; }

        public int? UserId { get; set; }
    }
}
