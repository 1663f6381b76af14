/*
 * Builds a summary of one deposit transaction together with the same user's immediately preceding
 * deposit transaction. It confirms the transaction exists and finds its user. It then reads that
 * user's two highest-id transactions at or below the given id in a single projected query. The
 * first row fills the current fields, and the second, if present, fills the previous ones.
 */
using Serilog;
using SharedLib;
using Microsoft.EntityFrameworkCore;
using Gizmo.DAL.Entities;
using System.Linq;
using System.Linq.Expressions;

namespace ServerService
{
    public partial class Service
    {
        public DepositTransactionInfo DepositTransactionInfoGet(int transactionId)
        {
            using (var cx = GetDbNonProxyContext())
            {
                // The query stays unexecuted; Any and the later Single each run it, and a missing
                // id throws before the user lookup.
                var transactions = cx.DepositTransactions.Where(transaction => transaction.Id == transactionId);
                if(!transactions.Any())
                {
                    ThrowEntityNotfound<DepositTransaction>(transactionId);
                }
                var userId = transactions.Select(tr => tr.UserId).Single();
                // Descending id order plus Take(2) picks the current and prior rows: with a user's
                // ids 5, 9 and 12 and transactionId 12, the rows are 12 then 9; with transactionId
                // 5, only row 5 comes back.
                var relatedDeposits = cx.DepositTransactions.Where(tr => tr.UserId == userId).Where(tr => tr.Id <= transactionId).OrderByDescending(tr => tr.Id);
                var transactionInfo = relatedDeposits.Select(
                tr => new 
                {
                    tr.CreatedTime,
                    tr.Id,
                    tr.Balance,
                    tr.Type,
                    tr.CreatedById,
                    CreatedBy = tr.CreatedById != null ? tr.CreatedBy.Username : null,
                    tr.RegisterId, 
                    tr.UserId, 
                    Username = tr.User.Username, 
                    RegisterName = tr.RegisterId != null ? tr.Register.Name : null,
                    PaymentMethodId = cx.DepositPayments.Where(dp => dp.DepositTransactionId == transactionId).Select(payment => (int?)payment.Payment.PaymentMethodId).FirstOrDefault<int?>(),
                    PaymentMethodName = cx.DepositPayments.Where(dp => dp.DepositTransactionId == transactionId).Select(payment => payment.Payment.PaymentMethod.Name).FirstOrDefault<string>(),
                    tr.Amount
                }).Take(2).ToList();
                var transaction = transactionInfo.FirstOrDefault();
                // Only a second row counts as previous; otherwise PreviousBalance becomes 0 and
                // the other previous fields stay null.
                var previousTransaction = transactionInfo.Count > 1 ? transactionInfo.LastOrDefault() : null;
                return new DepositTransactionInfo
                {
                    UserId = transaction.UserId,
                    Username = transaction.Username,
                    CurrentBalance = transaction?.Balance ?? 0,
                    CurrentTransactionId = transaction.Id,
                    CurrentTransactionDate = transaction.CreatedTime,
                    CurrentTransactionType = transaction.Type,
                    CreatedById = transaction.CreatedById,
                    CreatedByUsername = transaction.CreatedBy,
                    Amount = transaction.Amount,
                    PaymentMethodId = transaction.PaymentMethodId,
                    PaymentMethodName = transaction.PaymentMethodName,
                    RegisterId = transaction.RegisterId,
                    RegisterName = transaction.RegisterName,

                    PreviousBalance = previousTransaction?.Balance ?? 0,
                    PreviousTransactionId = previousTransaction?.Id,
                    PreviousTransactionDate = previousTransaction?.CreatedTime,
                    PreviousTransactionType = previousTransaction?.Type
                };
            }
        }
    }
}
