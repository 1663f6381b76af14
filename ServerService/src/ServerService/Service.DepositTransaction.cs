/*
 * Reads and changes user deposits: filtered lists of deposit transactions and deposit payments,
 * deposit top-ups, withdrawals with a recorded refund, and balance lookups. Each call opens its
 * own non-proxy context and disposes it before returning. Top-ups and withdrawals run inside a
 * serializable database transaction with the context's event cache switched on. They raise the
 * cached events only after the commit, so listeners are told of committed changes only. The
 * synchronous DepositAdd and DepositWithdraw block on their async counterparts through
 * GetAwaiter().GetResult().
 */
using Gizmo;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Exceptions;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;

using SharedLib;

using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;


namespace ServerService;


public partial class Service
{
    public IEnumerable<DepositTransaction> DepositTransactionGet(IEnumerable<Filter> filter)
    {
        // The filter is compiled to a delegate, so the Where below binds to the in-memory LINQ
        // overload. Rows are read from the table and then filtered and sorted in the process, not
        // in SQL.
        Func<DepositTransaction, bool> predicate = filter.GetExpression<DepositTransaction>().Compile();

        using var cx = GetDbNonProxyContext();

        // Newest first. The total handed to ToResultSet is the count of the whole table, not of
        // the rows that passed the filter.
        IEnumerable<DepositTransaction> rs = cx.DepositTransactions
                                               .AsNoTracking()
                                               .Where(predicate)
                                               .OrderByDescending(x => x.CreatedTime)
                                               .ToResultSet(filter, cx.DepositTransactions.Count());

        return rs;
    }

    public IEnumerable<DepositPayment> DepositPaymentGet(IEnumerable<Filter> filter)
    {
        Func<DepositPayment, bool> predicate = filter.GetExpression<DepositPayment>().Compile();

        using var cx = GetDbNonProxyContext();

        // Filtering runs in memory here too, as in DepositTransactionGet. The two Includes load
        // each row's payment and deposit transaction, so the untracked results carry them.
        IEnumerable<DepositPayment> rs = cx.DepositPayments
                                           .Include(x => x.Payment)
                                           .Include(x => x.DepositTransaction)
                                           .AsNoTracking()
                                           .Where(predicate)
                                           .OrderByDescending(x => x.CreatedTime)
                                           .ToResultSet(filter, cx.DepositPayments.Count());

        return rs;

    }

    public DepositPayment DepositAdd(int userId, decimal amount, int paymentMethodId = -1, bool receiptOverride = false) => DepositAddAsync(userId, amount, paymentMethodId, receiptOverride).ConfigureAwait(false).GetAwaiter().GetResult();
    public async Task<DepositPayment> DepositAddAsync(int userId, decimal amount, int paymentMethodId = -1, bool receiptOverride = false, CancellationToken ct = default)
    {

        // Zero and negative amounts are refused before any database work. Ids -3 and -4 are
        // refused with the same payment error code, while the default -1 passes through to
        // DepositPaymentTransactionAsync.
        if (amount <= 0) { throw new ArgumentOutOfRangeException(nameof(amount)); }

        if (paymentMethodId == -3) { throw new PaymentException(PaymentExceptionErrorCode.SelectedPaymentMethodCancelledRefundNotRequired, paymentMethodId); }

        if (paymentMethodId == -4) { throw new PaymentException(PaymentExceptionErrorCode.SelectedPaymentMethodCancelledRefundNotRequired, paymentMethodId); }

        using var cx = GetDbNonProxyContext();

        // The register and shift are resolved before the serializable transaction begins, so that
        // lookup is not part of it.
        var (registerId, shiftId) = await EnsureRegisterAndShiftAsync(cx, ct); //Ensure a shift prior to

        using IDbContextTransaction trx = cx.Database.BeginTransaction(IsolationLevel.Serializable);

        // Events raised while saving are held on the context. If an exception escapes before the
        // commit they are never raised, because the context is disposed with the flag still set.
        cx.IsEventsCached = true;

        DepositPayment depositPayment = await DepositPaymentTransactionAsync(cx, userId, amount, paymentMethodId, receiptOverride, registerId, shiftId, ct);

        // The commit comes first, then caching is switched off and the cache flushed, so the
        // events describe committed data only.
        trx.Commit();
        cx.IsEventsCached = false;
        cx.RaiseEventCache();

        return depositPayment;
    }

    public DepositTransaction DepositWithdraw(int userId, decimal amount, int refundPaymentMethodId = -1, bool receiptOverride = false) => DepositWithdrawAsync(userId, amount, refundPaymentMethodId, receiptOverride).ConfigureAwait(false).GetAwaiter().GetResult();
    public async Task<DepositTransaction> DepositWithdrawAsync(int userId, decimal amount, int refundPaymentMethodId, bool receiptOverride = false, CancellationToken ct = default)
    {
        if (amount <= 0) { throw new ArgumentOutOfRangeException(nameof(amount)); }
        if (refundPaymentMethodId == -3) { throw new PaymentException(PaymentExceptionErrorCode.SelectedPaymentMethodCancelledRefundNotRequired, refundPaymentMethodId); }
        if (refundPaymentMethodId == -4) { throw new PaymentException(PaymentExceptionErrorCode.SelectedPaymentMethodCancelledRefundNotRequired, refundPaymentMethodId); }

        // The setting is read once from configuration and handed to DepositTransactionAsync along
        // with the withdrawal.
        bool withholdUnpaidSessionDeposits = Configuration.Service.General.WithholdUnpaidSessionDeposits;

        using var cx = GetDbNonProxyContext();

        using IDbContextTransaction trx = cx.Database.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            cx.IsEventsCached = true;
            // The withdrawal is recorded first; its generated Id is what the refund row below
            // links to.
            DepositTransaction transaction = await DepositTransactionAsync(userId, amount, DepositTransactionType.Withdraw, cx, true, true, withholdUnpaidSessionDeposits, ct);

            // Unlike DepositAddAsync, the register and shift are resolved inside the transaction,
            // after the withdrawal has been recorded.
            var (registerId, shiftId) = EnsureRegisterAndShift(cx);

            RefundDepositPayment depositPaymentRefund = new()
            {
                Amount = amount,
                DepositTransactionId = transaction.Id,
                RefundMethodId = refundPaymentMethodId,
                ShiftId = shiftId,
                RegisterId = registerId
            };

            cx.DepositPaymentRefunds.Add(depositPaymentRefund);
            // The refund row is saved before printing so that it has its database Id, which the
            // fiscal receipt call takes.
            await cx.SaveChangesAsync(ct);


            // The receipt is printed within the same database transaction, so an exception here
            // rolls back both the withdrawal and the refund row through the catch below.
            await PrintFiscalReceiptWithinDbTransactionAsync(depositPaymentRefund.Id, FiscalReceiptType.Refund, receiptOverride, true, true, cx, ct);

            trx.Commit();
            cx.IsEventsCached = false;
            cx.RaiseEventCache();

            return transaction;
        }
        catch
        {
            trx.Rollback();
            throw;
        }
    }

    public decimal DepositBalanceGet(int userId)
    {
        using var cx = GetDbNonProxyContext();
        // This overload always passes false for withholding unpaid session deposits; the overload
        // below lets the caller choose.
        var result = DepositBalanceGet(userId, cx, false);

        return result;
    }

    public decimal DepositBalanceGet(int userId, bool withholdUnpaidSessionDeposits)
    {
        using var cx = GetDbNonProxyContext();
        var result = DepositBalanceGet(userId, cx, withholdUnpaidSessionDeposits);

        return result;
    }
}
