namespace ServerService.Web.Api.Controllers.Models
{
    /// <summary>
    /// Amount and Balance are decimal, so money stays exact. The global:: prefix keeps a nested
    /// SharedLib name from shadowing the enum.
    /// </summary>
    public class DepositTransaction
    {
        public decimal Amount { get; set; }

        public decimal Balance { get; set; }

        public int CreatedById { get; set; }

        public DateTime CreatedTime { get; set; }

        public int Id { get; set; }

        public bool IsVoided { get; set; }

        public int ModifiedById { get; set; }

        public DateTime ModifiedTime { get; set; }

        public int? RegisterId { get; set; }

        public int? ShiftId { get; set; }

        public global::SharedLib.DepositTransactionType Type { get; set; }

        public int UserId { get; set; }
    }
}
