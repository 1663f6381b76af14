namespace ServerService.Web.Api.Controllers.Models
{
    /// <summary>
    /// The tax field here is named Tax, whereas Invoice uses TaxTotal. Mappings between them cannot
    /// rely on matching names. DeliveredTime is nullable even though IsDelivered is a plain bool.
    /// </summary>
    public class ProductOrder
    {
        public int CreatedById { get; set; }

        public DateTime? CreatedTime { get; set; }

        public DateTime? DeliveredTime { get; set; }

        public int? HostId { get; set; }

        public int Id { get; set; }

        public bool IsDeleted { get; set; }

        public bool IsDelivered { get; set; }

        public bool IsVoided { get; set; }

        public int ModifiedById { get; set; }

        public DateTime ModifiedTime { get; set; }

        public int PointsTotal { get; set; }

        public int? PreferedPaymentMethodId { get; set; }

        public int? RegisterId { get; set; }

        public int? ShiftId { get; set; }

        public global::SharedLib.OrderSource Source { get; set; }

        public global::SharedLib.OrderStatus Status { get; set; }

        public decimal SubTotal { get; set; }

        public decimal Tax { get; set; }

        public decimal Total { get; set; }

        public int UserId { get; set; }

        public string UserNote { get; set; }
    }
}
