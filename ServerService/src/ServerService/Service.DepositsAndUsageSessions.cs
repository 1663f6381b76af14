/*
 * Reads and changes user deposit balances and handles usage sessions, all through DefaultDbContext
 * instances. A user's balance is the Balance stored on their newest deposit transaction, and each
 * new transaction stores the updated running balance. Optionally, unpaid session invoices and the
 * rates of active sessions are withheld from that balance. Invoicing a usage session marks it
 * inactive and reuses any existing invoice, or else builds an order from a session order line.
 * That order may be paid automatically from deposit. All of this runs in a serializable
 * transaction that is retried as a whole.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server;
using Gizmo.Server.Exceptions;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using MessagePack;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Serilog;
using SharedLib;
using SharedLib.Configuration;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Data;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Threading;
using System.Threading.Tasks;

namespace ServerService;

public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
{
    /// <summary>
    /// Applies Filter.Default and opens a new context through the overloads below.
    /// </summary>
    public Dictionary<int, decimal> DepositBalanceGet()
    {
        return DepositBalanceGet(Filter.Default);
    }

    /// <summary>
    /// The context is disposed when the method returns, after the dictionary has been built.
    /// </summary>
    public Dictionary<int, decimal> DepositBalanceGet(IEnumerable<Filter> filters)
    {
        using DefaultDbContext cx = GetDbNonProxyContext();
        return DepositBalanceGet(filters, cx);
    }

    private Dictionary<int, decimal> DepositBalanceGet(IEnumerable<Filter> filters, DefaultDbContext cx)
    {
        ThrowIfContextIsNull(cx);

        var e = System.Linq.Expressions.ExpressionBuilder.GetExpression<PointTransaction>(filters);
        var ec = e.Compile();

        // For each user, takes the transaction with the highest Id, which is the newest, and maps
        // the user to its stored Balance. A user with no deposit transactions gets no key.
        return cx.DepositTransactions
            .GroupBy(x => x.UserId)
            .Select(x => x.OrderByDescending(trx => trx.Id)
                .FirstOrDefault())
            .ToDictionary(x => x.UserId, y => y.Balance);
    }

    /// <summary>
    /// Blocks on the async version; the default does not withhold unpaid usage.
    /// </summary>
    private decimal DepositBalanceGet(int userId, DefaultDbContext cx, bool withholdUnpaidSessionDeposits = false)
    {
        return DepositBalanceGetAsync(userId, cx, withholdUnpaidSessionDeposits)
            .GetAwaiter().GetResult();
    }

    private async Task<decimal> DepositBalanceGetAsync(int userId, DefaultDbContext cx, bool withholdUnpaidSessionDeposits = false, CancellationToken ct = default)
    {
        ThrowIfContextIsNull(cx);

        _ = await cx.DemandFindAsync<UserMember>(userId);

        // Casting to decimal? makes a user with no transactions yield null, which becomes 0.
        // Ordering by Id descending picks the newest running balance.
        var currentBalance = (await cx.DepositTransactions
            .OrderByDescending(trx => trx.Id)
            .Where(trx => trx.UserId == userId)
            .Select(trx => (decimal?)trx.Balance)
            .FirstOrDefaultAsync(ct)).GetValueOrDefault();

        var response = currentBalance;

        // When withholding, the balance is reduced by unpaid invoices for non-voided session lines
        // and by the rates of active sessions. Example: a balance of 50, unpaid invoices of 10 and
        // active rates of 12.345 (rounded to 12.34) give 27.66.
        if (withholdUnpaidSessionDeposits)
        {
            var unpaidUsage = await cx.InvoiceLineSession.AsNoTracking()
                .Where(a => a.UserId == userId && !a.IsVoided && !a.Invoice.IsVoided && a.Invoice.Status != InvoiceStatus.Paid)
                .Select(a => a.Invoice.Outstanding)
                .DefaultIfEmpty(0m)
                .SumAsync(ct);

            var currentUsage = await cx.UsageSessions.AsNoTracking()
                .Where(a => a.UserId == userId && a.IsActive)
                .Select(a => a.RatesTotal)
                .DefaultIfEmpty(0m)
                .SumAsync(ct);

            response = currentBalance - unpaidUsage - Math.Round(currentUsage, 2);
        }

        return response;
    }

    /// <summary>
    /// Records money received into a user's deposit: it creates a payment, then a Received deposit
    /// transaction saved with a shift, then links both in a DepositPayment.
    /// </summary>
    public async Task<DepositPayment> DepositPaymentTransactionAsync(DefaultDbContext cx, int userId, decimal amount, int paymentMethodId = -1, bool receiptOverride = false, int? registerId = null, int? shiftId = null, CancellationToken ct = default)
    {
        if (amount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(amount));
        }

        // Deposit and points cannot fund a deposit, so both raise PaymentException before anything
        // is written.
        switch (paymentMethodId)
        {
            case (int)PaymentMethodType.Deposit:
                throw new PaymentException(PaymentExceptionErrorCode.Error, paymentMethodId);
            case (int)PaymentMethodType.Points:
                throw new PaymentException(PaymentExceptionErrorCode.Error, paymentMethodId);
        }

        var depositPayment = new DepositPayment
        {
            UserId = userId,
            ShiftId = shiftId,
            RegisterId = registerId,
            Payment = (await CreatePaymentAsync(userId, paymentMethodId, amount, amount, cx, ct, true)),
            DepositTransaction = (await DepositTransactionAsync(userId, amount, DepositTransactionType.Received, cx, true, true, false, ct))
        };
        cx.DepositPayments.Add(depositPayment);

        // Saving first gives depositPayment its Id, which the fiscal receipt call needs.
        await cx.SaveChangesAsync(ct);

        await PrintFiscalReceiptWithinDbTransactionAsync(depositPayment.Id, FiscalReceiptType.Deposit,
            receiptOverride, true, true, cx, ct);

        return depositPayment;
    }
    /// <summary>
    /// Synchronous wrapper that blocks on DepositTransactionAsync.
    /// </summary>
    private DepositTransaction DepositTransaction(int userId, decimal amount, DepositTransactionType type, DefaultDbContext cx, bool saveChanges = true, bool ensureShift = true, bool withholdSessionDeposits = false)
    {
        return DepositTransactionAsync(userId, amount, type, cx, saveChanges, ensureShift, withholdSessionDeposits)
            .GetAwaiter().GetResult();
    }

    /// <summary>
    /// Appends one deposit transaction whose Balance is the previous balance plus or minus amount.
    /// Amount must be positive.
    /// </summary>
    private async Task<DepositTransaction> DepositTransactionAsync(int userId, decimal amount, DepositTransactionType type, DefaultDbContext cx, bool saveChanges = true, bool ensureShift = true, bool withholdSessionDeposits = false, CancellationToken ct = default)
    {
        if (amount <= 0)
        {
            throw new DepositException(DepositExceptionErrorCode.DepositAmountMustBeGreaterThanZero);
        }

        ThrowIfContextIsNull(cx);

        // The starting balance is the raw stored balance rounded to 2 places. Withholding is
        // handled only in the branch below.
        var currentBalance = Math.Round(await DepositBalanceGetAsync(userId, cx, false, ct), 2);

        // Only outgoing types (Paid and Payout) are checked against available funds.
        if (type == DepositTransactionType.Paid || type == DepositTransactionType.Payout)
        {
            var realBalance = currentBalance;

            if (withholdSessionDeposits)
            {
                var unpaidUsage = await cx.InvoiceLineSession.AsNoTracking()
                .Where(a => a.UserId == userId && !a.IsVoided && !a.Invoice.IsVoided && a.Invoice.Status != InvoiceStatus.Paid)
                .Select(a => a.Invoice.Outstanding)
                .DefaultIfEmpty(0m)
                .SumAsync(ct);

                var currentUsage = await cx.UsageSessions.AsNoTracking()
                    .Where(a => a.UserId == userId && a.IsActive)
                    .Select(a => a.RatesTotal)
                    .DefaultIfEmpty(0m)
                    .SumAsync(ct);

                // The raw balance is checked first, so NotEnoughDeposit is kept apart from
                // NotEnoughDepositAfterUsage. Example: balance 30, unpaid 5, usage 10 gives a real
                // balance of 15. An amount of 20 passes this check and fails the next one.
                if (realBalance < amount)
                {
                    throw new DepositException(DepositExceptionErrorCode.NotEnoughDeposit);
                }

                realBalance = currentBalance - unpaidUsage - Math.Round(currentUsage, 2);

                if (realBalance < amount)
                {
                    throw new DepositException(DepositExceptionErrorCode.NotEnoughDepositAfterUsage);
                }
            }
            else if (realBalance < amount)
            {
                throw new DepositException(DepositExceptionErrorCode.NotEnoughDeposit);
            }
        }

        var transaction = new DepositTransaction
        {
            UserId = userId,
            Amount = amount,
            Type = type
        };

        // When requested, the transaction is stamped with the register and shift from
        // EnsureRegisterAndShift.
        if (ensureShift)
        {
            (transaction.RegisterId, transaction.ShiftId) = EnsureRegisterAndShift(cx);
        }

        decimal balance = default;

        // Example: with a balance of 30 and an amount of 20, Received or Repaid stores 50, and
        // Paid or Payout stores 10.
        switch (type)
        {
            case DepositTransactionType.Received:
            case DepositTransactionType.Repaid:
                balance = currentBalance + amount;
                break;
            case DepositTransactionType.Paid:
            case DepositTransactionType.Payout:
                balance = currentBalance - amount;
                break;
        }

        // Final guard: no stored running balance may go below zero.
        if (balance < 0)
        {
            throw new DepositException(DepositExceptionErrorCode.NegativeBalanceNotAllowed);
        }

        transaction.Balance = balance;

        cx.DepositTransactions.Add(transaction);

        // With saveChanges false, the new row stays tracked in cx for the caller to save.
        // DepositPaymentTransactionAsync passes true.
        if (saveChanges)
        {
            await cx.SaveChangesAsync(ct);
        }

        return transaction;
    }

    /// <summary>
    /// ToList runs the query before the context is disposed at return.
    /// </summary>
    public IEnumerable<int> UsageSessionGetActive()
    {
        using DefaultDbContext cx = GetDbNonProxyContext();

        return cx.UsageSessions.AsNoTracking()
            .Where(x => x.IsActive)
            .Select(x => x.Id)
            .ToList();
    }

    public IEnumerable<UsageSession> UsageSessionGet(IEnumerable<Filter> filters)
    {
        var predicate = System.Linq.Expressions.ExpressionBuilder.GetExpression<UsageSession>(filters);
        var pc = predicate.Compile();

        using var cx = GetDbNonProxyContext();

        // The compiled predicate is a delegate, not an expression, so the Where filter runs in
        // memory over the rows the query loads.
        return cx.UsageSessions.AsNoTracking().Include(filters).Where(pc).ToResultSet(filters);
    }

    public int? UsageSessionGetActive(int userId)
    {
        using DefaultDbContext cx = GetDbNonProxyContext();
        return UsageSessionGetActive(userId, cx);
    }

    /// <summary>
    /// SingleOrDefault assumes a user has at most one active session. More than one throws, and
    /// none gives null.
    /// </summary>
    private int? UsageSessionGetActive(int userId, DefaultDbContext cx)
    {
        ThrowIfContextIsNull(cx);

        UserMember u = cx.DemandFind<UserMember>(userId);

        var id = cx.UsageSessions.AsNoTracking()
            .Where(x => x.UserId == userId && x.IsActive)
            .Select(x => (int?)x.Id)
            .SingleOrDefault();

        return id;
    }

    /// <summary>
    /// Returns the active session's RatesTotal, or null when the user has no active session.
    /// </summary>
    public decimal? UsageSessionGetActiveCharge(int userId)
    {
        using DefaultDbContext cx = GetDbNonProxyContext();
        int? id = UsageSessionGetActive(userId, cx);

        if (id != null)
        {
            return UsageSessionGetCharge(id.Value, cx);
        }

        return null;
    }

    private decimal? UsageSessionGetActiveCharge(int userId, DefaultDbContext cx)
    {
        ThrowIfContextIsNull(cx);

        var usageSessionId = UsageSessionGetActive(userId, cx);

        if (usageSessionId == null)
        {
            return null;
        }

        return UsageSessionGetCharge(usageSessionId ?? 0, cx);
    }

    /// <summary>
    /// The charge is the session's RatesTotal as stored, without rounding.
    /// </summary>
    private decimal UsageSessionGetCharge(int usageSessionId, DefaultDbContext cx)
    {
        ThrowIfContextIsNull(cx);

        var usageSession = cx.DemandFind<UsageSession>(usageSessionId);

        return usageSession.RatesTotal;

    }

    /// <summary>
    /// Looks up the active session id, then invoices it. UsageSessionInvoice opens its own context
    /// and marks the session inactive.
    /// </summary>
    public Invoice UsageSessionInvoiceActive(int userId)
    {
        using var cx = GetDbNonProxyContext();

        UserMember u = cx.DemandFind<UserMember>(userId);

        int? id = UsageSessionGetActive(userId, cx);

        if (id != null)
        {
            return UsageSessionInvoice(id.Value);
        }

        return null;
    }

    public Invoice UsageSessionInvoice(int usageSessionId)
    {
        return UsageSessionInvoice(usageSessionId, true);
    }

    /// <summary>
    /// Returns the session's invoice, creating one if none exists, so repeated calls return the
    /// existing invoice rather than a second one.
    /// </summary>
    public Invoice UsageSessionInvoice(int usageSessionId, bool ensureShift)
    {
        Invoice invoice = null;

        // The whole lambda is retried, and each attempt opens a fresh context and transaction.
        DefaultDbContext.RetryBeforeThrow(() =>
        {
            using var cx = GetDbNonProxyContext();
            // Serializable isolation keeps concurrent calls for the same session from both finding
            // no invoice and both creating one.
            using var transaction = cx.Database.BeginTransaction(IsolationLevel.Serializable);

            var usageSession = cx.DemandFind<UsageSession>(usageSessionId);

            // Only IsActive is flagged as modified and saved, so the session stops counting as
            // active before invoicing.
            if (usageSession.IsActive)
            {
                usageSession.IsActive = false;
                cx.Entry(usageSession).Property(x => x.IsActive).IsModified = true;
                cx.SaveChanges();
            }

            // A non-null result means the session was invoiced already, so nothing new is created.
            invoice = cx.InvoiceLineSession.AsNoTracking()
                .Where(il => il.UsageSessionId == usageSessionId)
                .Select(il => il.Invoice)
                .FirstOrDefault();

            if (invoice == null)
            {
                var ol = OrderLineSessionCreate(usageSession.Id, cx);
                var order = new ProductOrder
                {
                    UserId = ol.UserId,
                    Total = ol.Total,
                    SubTotal = ol.Total,
                    Tax = ol.TaxTotal
                };

                order.OrderLines.Add(ol);

                IEnumerable<Payment>? payments = null;

                int userId = usageSession.UserId;
                // Guests get no HostId. Members take it from the linked user session, or null if
                // there is none.
                bool isGuestUser = UserIsGuest(userId);

                if (!isGuestUser)
                {
                    var session = cx.UsageUserSession
                    .Where(a => a.UsageSessionId == usageSession.Id)
                    .Select(a => a.UserSession)
                    .FirstOrDefault();

                    order.HostId = session?.HostId;
                }

                // The configuration is chosen by guest or member. A missing GeneralConfiguration
                // gives null and skips auto-pay.
                AutoInvoiceConfig? config = isGuestUser ? GeneralConfiguration?.GuestAutoInvoice
                                                        : GeneralConfiguration?.MemberAutoInvoice;

                // Auto-pay needs both AutoInvoice and AutoPay, a positive total and a positive raw
                // deposit balance.
                if (config is { AutoInvoice: true, AutoPay: true } && order.Total > 0)
                {
                    var deposit = DepositBalanceGet(userId, cx);
                    if (deposit > 0)
                    {
                        // Pays the smaller of deposit and total. For example, a deposit of 7
                        // against a total of 10 pays 7, and a deposit of 15 pays 10.
                        decimal autoPaidAmount = deposit <= order.Total ? deposit : order.Total;

                        var payment = new List<Payment>
                    {
                        new Payment
                        {
                            UserId = userId,
                            PaymentMethodId = (int)PaymentMethodType.Deposit,
                            Amount = autoPaidAmount,
                            AmountReceived = autoPaidAmount
                        }
                    };

                        payments = payment;
                    }
                }

                // The open transaction is passed along, so creating the invoice takes part in the
                // same serializable unit.
                invoice = InvoiceCreateFromNewOrder(order, payments, cx, transaction, ensureShift, false, true);
            }

            // The commit runs only if every step above succeeded. An exception skips it and leaves
            // the retry to decide.
            transaction.Commit();

        }, MOBILE_PHONE_LENGTH, 100, 1000);

        return invoice;
    }

    /// <summary>
    /// Closes the user's balance through the IGizmoService implementation, with the given payments
    /// and optional invoice ids, and retries on failure.
    /// </summary>
    public void CloseBalance(int userId, IEnumerable<Payment> payments, HashSet<int> specificInvoices = null)
    {
        DefaultDbContext.RetryBeforeThrow(() =>
        {
            ((IGizmoService)this).UserBalanceClose(userId, null, payments, null, false, false, null, specificInvoices);
        }, MOBILE_PHONE_LENGTH, 100, 1000);
    }

    /// <summary>
    /// Opens a context and delegates to the overload that takes one.
    /// </summary>
    public IEnumerable<UserProductTime> UserProductTimeGet(int userId)
    {
        using DefaultDbContext cx = GetDbNonProxyContext();

        return UserProductTimeGet(userId, cx);
    }
}
