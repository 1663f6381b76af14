namespace ServerService.Web.Api.Controllers.Models
{
    /// <summary>
    /// This is a slimmer PointTransaction whose Id is exposed as TransactionId. Mappings must
    /// rename it.
    /// </summary>
    public class PointTransactionInfo
    {
        public int Amount { get; set; }

        public int Balance { get; set; }

        public int CreatedById { get; set; }

        public DateTime? CreatedTime { get; set; }

        public int TransactionId { get; set; }

        public global::SharedLib.LoyalityPointsTransactionType Type { get; set; }

        public int UserId { get; set; }
    }
}
