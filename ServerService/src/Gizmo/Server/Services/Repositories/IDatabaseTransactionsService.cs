/*
 * Contract for a deposit payment run against a DefaultDbContext the caller passes in, yielding a
 * DepositPayment entity; payment method id defaults to -1, register and shift ids to null.
 */
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using System.Threading;
using System.Threading.Tasks;

namespace Gizmo.Server.Services.Repositories
{
    public interface IDatabaseTransactionsService
	{
        Task<DepositPayment> DepositPaymentTransactionAsync(DefaultDbContext cx, int userId, decimal amount, int paymentMethodId = -1, bool receiptOverride = false, int? registerId = default, int? shiftId = default, CancellationToken ct = default);
	}
}
