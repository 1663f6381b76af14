namespace Gizmo.DAL.Entities
{
    /// <summary>
    /// A row of <see cref="Contexts.DefaultDbContext.GetAccountTransactions"/>: a deposit transaction with the payment method it went through (not a table).
    /// </summary>
    public class AccountTransaction
    {
        public decimal Amount { get; set; }
        public DateTime CreatedTime { get; set; }
        public bool IsVoid { get; set; }
        public int OperatorId { get; set; }
        public int PaymentMethodId { get; set; }
        public global::SharedLib.DepositTransactionType TransactionType { get; set; }
    }
}
