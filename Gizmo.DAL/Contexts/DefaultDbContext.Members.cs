using Gizmo.DAL.Entities;

namespace Gizmo.DAL.Contexts
{
    public partial class DefaultDbContext
    {
        /// <summary>
        /// Saves the pending changes, raising their entity events like <see cref="SaveChangesAsync(bool, CancellationToken)"/>.
        /// </summary>
        public Task<int> SaveChangesAsyncCore(CancellationToken cancellationToken = default)
        {
            return SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// The context as it is, for checks that must not wait on retries.
        /// </summary>
        public DefaultDbContext Instant()
        {
            return this;
        }

        /// <summary>
        /// Whether the database of this context answers.
        /// </summary>
        public Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
        {
            return Database.CanConnectAsync(cancellationToken);
        }

        /// <summary>
        /// Deposit transactions created in [dateFrom, dateTo), optionally by one operator or at one register, with the method of
        /// their deposit payment or, for withdrawals, of their refund.
        /// </summary>
        public IQueryable<AccountTransaction> GetAccountTransactions(DateTime dateFrom, DateTime dateTo, int? operatorId, int? registerId)
        {
            return DepositTransactions
                .Where(t => t.CreatedTime >= dateFrom && t.CreatedTime < dateTo)
                .Where(t => operatorId == null || t.CreatedById == operatorId)
                .Where(t => registerId == null || t.RegisterId == registerId)
                .Select(t => new AccountTransaction
                {
                    Amount = t.Amount,
                    CreatedTime = t.CreatedTime,
                    IsVoid = t.IsVoided,
                    OperatorId = t.CreatedById ?? 0,
                    PaymentMethodId = DepositPayments.Where(p => p.DepositTransactionId == t.Id).Select(p => (int?)p.Payment.PaymentMethodId).FirstOrDefault()
                        ?? DepositPaymentRefunds.Where(r => r.DepositTransactionId == t.Id).Select(r => (int?)r.RefundMethodId).FirstOrDefault() ?? 0,
                    TransactionType = t.Type
                });
        }
    }
}
