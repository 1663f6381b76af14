/*
 * Settles a user's whole open balance, or a chosen set of invoices, with a list of payments and
 * closes those invoices inside one serializable database transaction. Guest accounts are checked
 * first and, on success, joined and have their agreement states reset. Entity events collected
 * during the transaction are held back and raised only after the commit. User and balance
 * notifications follow. The payments must add up exactly to the selected invoices' outstanding
 * total, and they are spread over the invoices largest-remaining-payment first.
 */
using Gizmo.DAL;
using Gizmo.DAL.Entities;
using Gizmo.Server.Exceptions;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using SharedLib;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Data;
using System.Linq;
using Microsoft.EntityFrameworkCore;

namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository,
        IProductsRepository,
        IHostedService,
        IGizmoService,
        IHostService,
        IGizmoServiceLog,
        ILicenseManagmentService,
        IConfigurableService,
        IUserService,
        IGizmoDbContextProvider,
        IReportsService,
        IBackupService,
        ISettingsService,
        IDBRepository,
        Gizmo.DAL.Contexts.IGizmoDbContextProviderConcrete,
        IEventSource,
        IClientEventMessageProcessorService,
        IDatabaseLogService,
        IDatabaseTransactionsService
    {
        void IGizmoService.UserBalanceClose(int userId, int? balanceAdvisorUserId, IEnumerable<Payment>? payments, decimal? inputAmountToAccomodate, bool? requestRebalance, bool? closeGuestUserIfAny, HashSet<int>? specificSessions, HashSet<int>? specificInvoices)
        {
            // The context lives for the whole method, across the transaction and the event raising
            // that comes after it.
            using var cx = GetDbNonProxyContext();

            {
                var currentUser = cx.DemandFind<UserMember>(userId);

                // Set only for a guest that passes every check below, and it drives both the
                // in-transaction join and the post-commit notifications.
                bool cleanupGuestAccountOnSuccess = false;

                var guestUser = currentUser as UserGuest;
                if (guestUser is not null)
                {
                    if (guestUser.IsJoined)
                    {
                        throw new ArgumentException("Cannot close joined guest account.");
                    }

                    if (cx.AssetTransactions.Any(x => x.IsActive && x.UserId == guestUser.Id))
                    {
                        throw new ArgumentException("Guest user has checked out assets");
                    }

                    // A waiting-line entry blocks closing only while its state value is zero.
                    if (cx.Set<HostGroupWaitingLineEntry>().Where(ENTRY => ENTRY.UserId == guestUser.Id).Where(ENTRY => (int)ENTRY.State == 0).Any())
                    {
                        throw new ArgumentException("Guest user is in waiting line");
                    }

                    cleanupGuestAccountOnSuccess = true;
                }
                else
                {
                    guestUser = null;
                }

                // A null payment list is treated as empty, which can only succeed when nothing is
                // outstanding.
                payments ??= new List<Payment>();
                if (payments.Any(x => x.Amount <= 0))
                {
                    throw new PaymentException(PaymentExceptionErrorCode.ValueMustBePositive);
                }

                // DefaultIfEmpty makes an empty list sum to 0 rather than fail.
                var totalInputAmount = payments.Select(x => x.Amount).DefaultIfEmpty().Sum();

                int? guestUserId = default;

                // Resolved before the transaction starts, and stamped on every settlement row
                // created below.
                var (registerId, shiftId) = EnsureRegisterAndShift(cx);

                // From here entity events are cached, not raised, so listeners never see changes
                // from a transaction that later rolls back.
                cx.IsEventsCached = true;

                using (var transaction = cx.Database.BeginTransaction(IsolationLevel.Serializable))
                {
                    // Checked inside the serializable transaction so the session check and the
                    // invoice reads below see one consistent state.
                    if (cx.Sessions.Any(x => x.UserId == userId && (x.State.HasFlag(SessionState.Active) == true)))
                    {
                        throw new ArgumentException("Cannot close balance for logged in user.");
                    }

                    var queryableInvoicesSelectionFinal = cx.Invoices.AsQueryable();

                    // A null set selects all of the user's invoices, while an empty set selects
                    // none.
                    if (specificInvoices is not null)
                    {
                        queryableInvoicesSelectionFinal = queryableInvoicesSelectionFinal.Where(iv => specificInvoices.Contains(iv.Id));
                    }

                    var queryableBalance =
                        from iv in queryableInvoicesSelectionFinal
                        where
                        !iv.IsVoided
                        && iv.UserId == userId
                        && iv.Status != InvoiceStatus.Closed
                        select iv;

                    var invoices = queryableBalance.ToList();

                    // The cast to nullable makes Sum return null for no invoices, and
                    // GetValueOrDefault turns that into 0.
                    var totalInvoicesOutstanding =
                        invoices
                        .Select(x => (decimal?)x.Outstanding)
                        .Sum()
                        .GetValueOrDefault();

                    // Equality must be exact: for example, payments of 30 and 20 pass only if the
                    // selected invoices owe exactly 50.
                    if (totalInputAmount != totalInvoicesOutstanding)
                    {
                        throw new InvoiceException(InvoiceExceptionErrorCode.InvoicesOutstandingSumMismatch);
                    }

                    var wdsp = Configuration.Service.General.WithholdUnpaidSessionDeposits;

                    Dictionary<int, Payment> paymentComponents;
                    Dictionary<int, decimal> paymentsOutstanding;

                    IEnumerable<IEntityEventArgs> events;

                    // Deposit rules apply only when the withholding setting is on.
                    if (wdsp)
                    {
                        var currentDeposit = DepositBalanceGet(userId, cx, false);

                        // Only payments made with the deposit method count against the deposit
                        // balance.
                        var reservedDeposits = payments.Where(x => x.PaymentMethodId == (int)PaymentMethodType.Deposit).ToList();
                        var totalCharge = reservedDeposits.Sum(x => x.Amount);

                        if (totalCharge > currentDeposit)
                        {
                            throw new DepositException(DepositExceptionErrorCode.BalanceNotEnough);
                        }

                        // Lists invoice id and outstanding amount for each non-voided session
                        // invoice line on a non-voided, not-closed invoice of the user.
                        var assetTransactionsQuery = cx.InvoiceLineSession
                            .AsNoTracking()
                            .Where(a => a.UserId == userId && !a.IsVoided && !a.Invoice.IsVoided && a.Invoice.Status != InvoiceStatus.Closed)
                            .Select(a => new { a.InvoiceId, a.Invoice.Outstanding })
                            .ToList();

                        var usageTransactionsQuery = cx.UsageSessions
                            .AsNoTracking()
                            .Where(a => a.UserId == userId && a.IsActive);

                        // Running rate totals of the user's active usage sessions, 0 when there
                        // are none.
                        var usageTotalQ = usageTransactionsQuery.Select(a => a.RatesTotal);
                        var usageResult = usageTotalQ.DefaultIfEmpty().Sum();

                        if (specificInvoices is not null)
                        {
                            var invoicesTotal = (assetTransactionsQuery?.Select(x => x.Outstanding).DefaultIfEmpty().Sum()).GetValueOrDefault();
                            var assetTotal = invoicesTotal + Math.Round(usageResult, 2);
                            var selectionAssetsTotal = (assetTransactionsQuery?.Where(x => specificInvoices.Contains(x.InvoiceId)).Select(x => x.Outstanding).DefaultIfEmpty().Sum()).GetValueOrDefault();

                            // Worked example: deposit 100 and deposit charge 60 give 40 left.
                            // Session invoices of 80 plus usage of 10.004, rounded to 10.00, give
                            // 90. The selected invoices total 40, which is less than 60, so 40
                            // remaining debt is compared with 90 - 40 = 50. Since 40 < 50, the
                            // call throws.
                            if (selectionAssetsTotal < totalCharge)
                            {
                                if (currentDeposit - totalCharge < assetTotal - selectionAssetsTotal)
                                {
                                    throw new DepositException(DepositExceptionErrorCode.FullRefundingWouldCauseExcessDebt);
                                }
                            }
                        }
                    }

                    // Stamps each payment with the user id while keying it by its Id; ToDictionary
                    // throws ArgumentException on duplicate payment ids.
                    paymentComponents = payments.Select(x => { x.UserId = userId; return x; }).ToDictionary(x => x.Id);
                    // Remaining unallocated amount per payment, reduced as invoices consume it.
                    paymentsOutstanding = paymentComponents.Values.ToDictionary(x => x.Id, x => x.Amount);

                    foreach (var invoice in invoices)
                    {
                        // Awards the invoice's points on the same context, so they commit or roll
                        // back with the settlements.
                        InvoiceAwardPoints(invoice.Id, cx, true);

                        if (invoice.Outstanding > 0)
                        {
                            do
                            {
                                // Always draws from the payment with the most left. Example:
                                // payments A=30 and B=20 against invoices of 25 and 25. A pays 25
                                // of the first invoice (5 left). B pays 20 of the second and is
                                // removed, then A pays the last 5.
                                var biggestBalanceUserInputPaymentComponent = paymentsOutstanding.OrderByDescending(x => x.Value).First();
                                var paymentComponent = paymentComponents[biggestBalanceUserInputPaymentComponent.Key];

                                var settlement = new InvoicePayment { PaymentId = paymentComponent.Id };
                                settlement.UserId = paymentComponent.UserId;
                                settlement.InvoiceId = invoice.Id;
                                settlement.ShiftId = shiftId;
                                settlement.RegisterId = registerId;

                                // A payment drained exactly to 0 stays in the dictionary with
                                // value 0; only a payment smaller than the outstanding amount is
                                // removed.
                                if (biggestBalanceUserInputPaymentComponent.Value >= invoice.Outstanding)
                                {
                                    paymentsOutstanding[biggestBalanceUserInputPaymentComponent.Key] -= invoice.Outstanding;

                                    settlement.Amount = invoice.Outstanding;
                                    invoice.Outstanding = 0;
                                }
                                else
                                {
                                    invoice.Outstanding -= biggestBalanceUserInputPaymentComponent.Value;
                                    paymentsOutstanding.Remove(biggestBalanceUserInputPaymentComponent.Key);

                                    settlement.Amount = biggestBalanceUserInputPaymentComponent.Value;
                                }

                                cx.InvoicePayments.Add(settlement);
                            }
                            while (invoice.Outstanding > 0);
                        }

                        // Every selected invoice is closed, including ones that already had
                        // nothing outstanding.
                        invoice.Status = InvoiceStatus.Closed;
                    }

                    // Writes settlements, outstanding amounts, statuses and points, still
                    // uncommitted.
                    cx.SaveChanges();

                    // Events captured here are the ones restored and raised after the commit.
                    events = cx.GetEventCache();

                    if (cleanupGuestAccountOnSuccess)
                    {
                        // The joined guest id and the returned guest entity feed the post-commit
                        // notifications.
                        guestUserId = GuestJoin(userId, cx, out guestUser);

                        var som = Service.Current.ServiceProvider.GetRequiredService<UserAgreementsService>();
                        // Blocks on the async reset so it finishes before the receipts print and
                        // the commit.
                        som.ResetUserAgreementUserStatesAsync(userId).GetAwaiter().GetResult();
                    }

                    foreach (var invoice in invoices)
                    {
                        // Receipts print within the transaction; if one throws, Commit is skipped
                        // and disposing the transaction rolls everything back.
                        this.PrintFiscalReceiptWithinDbTransactionAsync(invoice.Id, FiscalReceiptType.SalesReceipt, false, true, true, cx).GetAwaiter().GetResult();
                    }

                    transaction.Commit();

                    // Turns off caching and puts the captured events back so RaiseEventCache can
                    // publish them.
                    cx.IsEventsCached = false;
                    cx.SetEventCache(events);
                }

                // Runs after the transaction is disposed, so events fire only for committed work.
                cx.RaiseEventCache();

                if (cleanupGuestAccountOnSuccess)
                {
                    OnPostUserUpdate(guestUser!);

                    // Balance events are scheduled for both the joined guest id and the closed
                    // user.
                    ScheduleUserBalanceEvent(guestUserId!.Value);
                    ScheduleUserBalanceEvent(userId);
                }

                // Raised on every successful close, guest or not.
                RaiseUserBalanceClose(new UserBalanceCloseEventArgs(userId));
            }
        }
    }
}
