/*
 * Keeps loyalty points as a ledger that this code only appends to. Each PointTransaction row
 * carries the user's running Balance, so the current balance is the Balance of the user's row with
 * the highest Id, or 0 when there is none. Public methods open their own context and route single
 * and bulk changes through the private PointsTransactionAsync. That method checks the type and
 * amount, reads the previous row when the new balance depends on it, stamps register and shift
 * when asked, and adds the row. Callers that pass saveChanges false must save themselves, and the
 * public writers hold back events until their database transaction commits.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Exceptions;
using Gizmo.Server.Services.Repositories;

using SharedLib;

using System;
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
    public int PointsBalanceGet(int userId)
    {
        using var cx = GetDbNonProxyContext();
        return PointsGetBalance(userId, cx);
    }

    public System.Collections.Generic.Dictionary<int, int> PointsBalanceGet() => PointsBalanceGet(Filter.Default);
    public System.Collections.Generic.Dictionary<int, int> PointsBalanceGet(IEnumerable<Filter> filters)
    {
        // The compiled predicate makes this filtering run in memory, as in the deposit lists.
        var predicate = filters.GetExpression<PointTransaction>().Compile();

        using var cx = GetDbNonProxyContext();


        // Filtering comes first; then each user's matching row with the highest Id is kept, and
        // the user id is mapped to that row's Balance. Users with no matching row are absent from
        // the dictionary, and a filter that excludes a user's latest row yields an older balance.
        return cx.PointsTransaction
                 .AsNoTracking()
                 .Where(predicate)
                 .GroupBy(x => x.UserId)
                 .Select(x => x.OrderByDescending(trx => trx.Id).FirstOrDefault())
                 .ToDictionary(x => x.UserId, y => y.Balance);
    }

    /// <summary>
    ///Add points to all members users. If user Id is provided to a specific member.
    /// </summary>
    /// <param name="userId"></param>
    /// <param name="amount"></param>
    /// <exception cref="NotSupportedException"></exception>
    /// <returns>AddedTransactions</returns>
    public IEnumerable<PointTransaction> PointsBalanceSet(int? userId, int amount)
    {
        using var cx = GetDbNonProxyContext();
        if (userId is not null)
        {
            // When a single user is named, a guest is refused up front with NotSupportedException
            // instead of being dropped by the query below.
            var userIsGuest = cx.DemandFind<UserMember>(userId.Value) is UserGuest;
            if (userIsGuest) { throw new NotSupportedException(); }
        }

        using IDbContextTransaction trx = cx.Database.BeginTransaction();
        try
        {
            cx.IsEventsCached = true;
            // Change detection is off while the rows are added and runs once before the single
            // save. It stays off for the rest of this context's life.
            cx.ChangeTracker.AutoDetectChangesEnabled = false;
            IQueryable<UserMember> query = cx.UsersMember.AsQueryable();
            if (userId is not null)
            {
                query = query.Where(x => x.Id == userId);
            }

            //Guest can't accumlate any points
            query = query.Where(user => (user is UserGuest) == false);


            // The ids are read into a list before the loop adds rows through the same context.
            List<int> userIds = query.Select(x => x.Id).ToList();

            var trxs = new List<PointTransaction>();
            foreach (var uid in userIds)
            {
                // Adjust sets each balance to amount outright instead of adding to it: with amount
                // 100, every selected member ends at 100. saveChanges is false, so nothing is
                // saved per user; ensureShift keeps its default, so each row gets register and
                // shift.
                var pointTransaction = PointsTransaction(uid, amount, LoyalityPointsTransactionType.Adjust, cx, false);
                trxs.Add(pointTransaction);
            }

            cx.ChangeTracker.DetectChanges();
            cx.SaveChanges();

            // The commit comes before the cached events are raised. userId is null when all
            // members were adjusted and is passed to ScheduleUserBalanceEvent as it is.
            trx.Commit();
            cx.IsEventsCached = false;
            cx.RaiseEventCache();
            //Invoke event (task)
            ScheduleUserBalanceEvent(userId);

            return trxs;
        }
        catch
        {
            throw;
        }
    }


    ///<inheritdoc cref="PointsTransaction(int, int, LoyalityPointsTransactionType, DefaultDbContext, bool, bool)"/>
    public PointTransaction PointsTransaction(int userId, int amount, LoyalityPointsTransactionType type) => PointsTransactionAsync(userId, amount, type).GetAwaiter().GetResult();


    /// <inheritdoc cref="PointsTransaction(int, int, LoyalityPointsTransactionType, DefaultDbContext, bool, bool)"/>
    public async Task<PointTransaction> PointsTransactionAsync(int userId, int amount, LoyalityPointsTransactionType type, CancellationToken ct = default)
    {
        using var cx = GetDbNonProxyContext();
        using IDbContextTransaction trx = cx.Database.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            cx.IsEventsCached = true;
            // saveChanges and ensureShift are both true, so the row is stamped with register and
            // shift and saved inside the serializable transaction.
            var pt = await PointsTransactionAsync(userId, amount, type, cx, true, true, ct);
            trx.Commit();
            cx.RaiseEventCache();
            return pt;
        }
        catch
        {
            trx.Rollback();
            throw;
        }
    }

    private PointTransaction? PointsTransactionGetLast(int userId, DefaultDbContext cx)
    {
        if (cx is null) { throw new ArgumentNullException(nameof(cx)); }
        // DemandFind is called only for its check on the user id; its result is discarded.
        cx.DemandFind<UserMember>(userId);
        return cx.PointsTransaction
                 .Where(transaction => transaction.UserId == userId)
                 .OrderByDescending(transaction => transaction.Id)
                 .FirstOrDefault();
    }
    private async Task<PointTransaction?> PointsTransactionGetLastAsync(int userId, DefaultDbContext cx, CancellationToken ct = default)
    {
        if (cx is null) { throw new ArgumentNullException(nameof(cx)); }

        await cx.DemandFindAsync<UserMember>(userId, ct);
        var trx = await cx.PointsTransaction
                 .Where(transaction => transaction.UserId == userId)
                 .OrderByDescending(transaction => transaction.Id)
                 .FirstOrDefaultAsync(ct);


        return trx;
    }

    private int PointsGetBalance(int userId, DefaultDbContext cx)
    {
        ThrowIfContextIsNull(cx);

        PointTransaction? lt = PointsTransactionGetLast(userId, cx);
        // A user with no transactions has a balance of 0.
        if (lt is null) { return 0; }

        return lt.Balance;
    }

    private PointTransaction PointsTransaction(int userId, int amount, LoyalityPointsTransactionType type, DefaultDbContext cx, bool saveChanges = true, bool ensureShift = true) => PointsTransactionAsync(userId, amount, type, cx, saveChanges, ensureShift).GetAwaiter().GetResult();

    private async Task<PointTransaction> PointsTransactionAsync(int userId, int amount, LoyalityPointsTransactionType type, DefaultDbContext cx, bool saveChanges = true, bool ensureShift = true, CancellationToken ct = default)
    {
        ThrowIfContextIsNull(cx);

        UserMember user = await cx.DemandFindEntityAsync<UserMember>(userId, ct);


        // Adjust is the only type checked against guests. The listed types reject zero as well as
        // negative amounts, and any other type passes unchecked.
        switch (type)
        {
            case LoyalityPointsTransactionType.Adjust:
                if (user is UserGuest) { throw new PointTransactionException(PointTransactionExceptionErrorCode.CantConsumePointsToGuest); }
                break;

            case LoyalityPointsTransactionType.RemoveForUsage:
            case LoyalityPointsTransactionType.INVOICE_VOID:
            case LoyalityPointsTransactionType.AddForPurchase:
            case LoyalityPointsTransactionType.Refund:
            case LoyalityPointsTransactionType.REFUND:
            case LoyalityPointsTransactionType.AddManual:
                if (amount <= 0) { throw new PointTransactionException(PointTransactionExceptionErrorCode.AmountMustBeNonNegative); }
                break;

            default:
                break;
        }


        PointTransaction? lastTransaction = null;
        // Only the types whose new balance is derived from the previous one read the last
        // transaction; Adjust does not need it.
        if (type is LoyalityPointsTransactionType.RemoveForUsage or LoyalityPointsTransactionType.INVOICE_VOID or LoyalityPointsTransactionType.AddManual or LoyalityPointsTransactionType.AddForPurchase or LoyalityPointsTransactionType.Refund or LoyalityPointsTransactionType.REFUND)
        {
            lastTransaction = await PointsTransactionGetLastAsync(userId, cx, ct);
        }

        PointTransaction trx = new()
        {
            UserId = userId,
            Amount = amount,
            Type = type,
        };


        // When ensureShift is false, the row gets no register or shift.
        if (ensureShift)
        {
            var (registerId, shiftId) = EnsureRegisterAndShift(cx);
            trx.ShiftId = shiftId;
            trx.RegisterId = registerId;
        }

        switch (type)
        {
            // For a last balance of 50 and an amount of 20 the new balance is 70; with no earlier
            // row the balance is the amount itself.
            case LoyalityPointsTransactionType.AddForPurchase:
            case LoyalityPointsTransactionType.AddManual:
            case LoyalityPointsTransactionType.REFUND:
                //May result with dublicate key, if 2 products are added in the same db context, apply increments instead of transaction save
                trx.Balance = lastTransaction is not null ? (lastTransaction.Balance + amount) : amount;
                break;

            case LoyalityPointsTransactionType.RemoveForUsage:
            case LoyalityPointsTransactionType.INVOICE_VOID:
                // Removals may go below zero. With no earlier row, the new row's own Balance is
                // reduced by amount, giving -amount when it starts at 0.
                trx.Balance = lastTransaction is not null ? lastTransaction.Balance - (amount) : trx.Balance -= amount;
                break;

            case LoyalityPointsTransactionType.Refund:
                // Refund, unlike REFUND, takes points away and requires enough of them. A balance
                // of 30 with amount 40 throws, while 30 with amount 20 leaves 10.
                if (lastTransaction is null || lastTransaction.Balance < amount) { throw new PointTransactionException(PointTransactionExceptionErrorCode.IncufficentBalance); }
                trx.Balance = lastTransaction.Balance - amount;
                break;


            case LoyalityPointsTransactionType.Adjust:
                // Adjust overwrites the balance with amount, whatever earlier rows held. Types
                // handled by neither switch keep Balance as constructed.
                trx.Balance = amount;
                break;
        }


        cx.PointsTransaction.Add(trx);
        // With saveChanges false the row is only added to the context, and the caller must save
        // it.
        if (saveChanges) { await cx.SaveChangesAsync(ct); }

        return trx;
    }

}
