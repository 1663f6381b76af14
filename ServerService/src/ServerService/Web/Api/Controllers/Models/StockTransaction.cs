namespace ServerService.Web.Api.Controllers.Models
{
    /// <summary>
    /// Amount and OnHand are decimal, so fractional stock is representable. Each source field is
    /// nullable.
    /// </summary>
    public class StockTransaction
    {
        public decimal Amount { get; set; }

        public int CreatedById { get; set; }

        public DateTime? CreatedTime { get; set; }

        public int Id { get; set; }

        public bool IsVoided { get; set; }

        public int ModifiedById { get; set; }

        public DateTime ModifiedTime { get; set; }

        public decimal OnHand { get; set; }

        public int ProductId { get; set; }

        public int? RegisterId { get; set; }

        public int? ShiftId { get; set; }

        public decimal? SourceProductAmount { get; set; }

        public int? SourceProductId { get; set; }

        public decimal? SourceProductOnHand { get; set; }

        public global::SharedLib.StockTransactionType Type { get; set; }
    }
}
