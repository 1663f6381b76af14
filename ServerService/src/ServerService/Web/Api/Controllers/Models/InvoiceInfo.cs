namespace ServerService.Web.Api.Controllers.Models
{
    /// <summary>
    /// InvoicesController's projection assigns each property explicitly. A property added here
    /// stays at its default until that projection sets it too.
    /// </summary>
    public class InvoiceInfo
    {
        public int? CreatedById { get; set; }

        public DateTime? CreatedTime { get; set; }

        public int Id { get; set; }

        public bool IsVoided { get; set; }

        public int ModifiedById { get; set; }

        public DateTime ModifiedTime { get; set; }

        public decimal Outstanding { get; set; }

        public int OutstandngPoints { get; set; }

        public int PointsTotal { get; set; }

        public int ProductOrderId { get; set; }

        public int? RegisterId { get; set; }

        public int? ShiftId { get; set; }

        public global::SharedLib.InvoiceStatus Status { get; set; }

        public decimal SubTotal { get; set; }

        public decimal TaxTotal { get; set; }

        public decimal Total { get; set; }

        public int UserId { get; set; }
    }
}
