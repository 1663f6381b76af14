/*
 * Advances session timers and bills finished usage. PollSessions adds the elapsed seconds to every
 * session whose State has its lowest bit set, in one UPDATE that returns the updated rows. It
 * overwrites the caller's list with those rows and, when TerminatePending is set, ends pending
 * sessions that have reached SessionTimeout, adding them to the caller's ended set.
 * UsageSessionsInvoiceAsync does nothing while the user has an active session; otherwise it closes
 * the user's uninvoiced usage sessions, bills them as one order, may pay from deposit and may join
 * a guest. Both methods hold context events until the context stops caching them.
 */
using Gizmo.DAL.Entities;
using Gizmo.DAL.Contexts;
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using System.Threading;
using System.Linq;
using Gizmo.Server.Models;
using SharedLib;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace ServerService
{
    public partial class Service
    {
        /// <summary>
        /// polledSessions is cleared and refilled on each call, while endedSessions is only added
        /// to.
        /// </summary>
        public async Task PollSessions(double elapsedSeconds, List<UserSession> polledSessions, HashSet<UserSession> endedSessions)
        {
            using (var cx = GetDbNonProxyContext())
            {
                // Events raised inside the transaction are queued here and fired only after
                // caching is switched off below.
                cx.IsEventsCached = true;
                // The span increments and any ended states are committed together in one
                // serializable transaction.
                using (var transaction = cx.Database.BeginTransaction(IsolationLevel.Serializable))
                {
                    cx.ChangeTracker.AutoDetectChangesEnabled = false;
                    // Only states whose lowest bit is 1 are updated, and each CASE grows one extra
                    // span only in its own state. Example: elapsedSeconds 2.5 for a session in
                    // state 9 with PauseSpan 10 gives Span +2.5 and PauseSpan 12.5, and leaves
                    // PendSpan unchanged.
                    var userSessions = await cx.Sessions.FromSqlRaw(@"UPDATE UserSession SET Span=Span+@SPAN, 
PendSpan = CASE State WHEN 5 THEN PendSpan+@SPAN ELSE PendSpan END, 
PendSpanTotal = CASE State WHEN 5 THEN PendSpanTotal+@SPAN ELSE PendSpanTotal END, 
PauseSpan = CASE State WHEN 9 THEN PauseSpan+@SPAN ELSE PauseSpan END, 
PauseSpanTotal = CASE State WHEN 9 THEN PauseSpanTotal+@SPAN ELSE PauseSpanTotal END, 
GraceSpan = CASE State WHEN 33 THEN GraceSpan+@SPAN ELSE GraceSpan END, 
GraceSpanTotal = CASE State WHEN 33 THEN GraceSpanTotal+@SPAN ELSE GraceSpanTotal END 
OUTPUT 
INSERTED.UserSessionId as Id,
INSERTED.UserId,
INSERTED.HostId,
INSERTED.State,
INSERTED.Span,
INSERTED.BilledSpan,
INSERTED.PendTime,
INSERTED.PendSpan,
INSERTED.EndTime,
INSERTED.CreatedById,
INSERTED.CreatedTime,
INSERTED.Slot,
INSERTED.PendSpanTotal,
INSERTED.PauseSpan,
INSERTED.PauseSpanTotal,
INSERTED.GraceTime,
INSERTED.GraceSpan,
INSERTED.GraceSpanTotal
WHERE State & 1 = 1;
", new MySqlParameter("span", elapsedSeconds)).ToListAsync();
                    // The rows carry values after this poll's increment.
                    polledSessions.Clear();
                    polledSessions.AddRange(userSessions);

                    if (TerminatePending)
                        foreach (var usession in userSessions.Where(x => x.State.HasFlag(SessionState.Pending)))
                            if (TimeSpan.FromSeconds(usession.PendSpan) >= SessionTimeout)
                            {
                                // Passing cx makes the state change part of the open transaction.
                                UserSessionSetState(usession.Id, SessionState.Ended, cx);
                                endedSessions.Add(usession);
                            }
                    transaction.Commit();
                }
                cx.IsEventsCached = false;
                cx.RaiseEventCache();
            }
        }

        /// <summary>
        /// An early return leaves the transaction uncommitted and the cached events unraised.
        /// </summary>
        private async Task UsageSessionsInvoiceAsync(OpenUsageState usageState, bool autoPayUsageSession, CancellationToken ct)
        {
            int? joinedGuestId = null;
            UserGuest guestUser = null;

            using (var cx = GetDbNonProxyContext())
            {
                cx.IsEventsCached = true;
                using (var transaction = cx.Database.BeginTransaction(IsolationLevel.RepeatableRead))
                {
                    // Billing is deferred while any of the user's sessions is active.
                    if (await cx.Sessions.AnyAsync(session => session.UserId == usageState.UserId && session.State.HasFlag(SessionState.Active), ct))
                        return;

                    // A usage session counts as uninvoiced when it has no invoice lines.
                    var usageSessions = await cx.UsageSessions
                        .Where(usageSession => usageSession.UserId == usageState.UserId)
                        .Where(usageSession => !usageSession.InvoiceLines.Any())
                        .ToListAsync(ct);
                    if (usageSessions.Count == 0)
                        return;

                    foreach (var usageSession in usageSessions)
                    {
                        usageSession.IsActive = false;
                        // IsActive is explicitly flagged, so the save writes it for every session
                        // loaded above.
                        cx.Entry(usageSession).Property(x => x.IsActive).IsModified = true;
                    }
                    await cx.SaveChangesAsync(ct);

                    var order = new ProductOrder() { UserId = usageState.UserId };
                    if (!usageState.IsGuest)
                    {
                        // The host comes from the user session linked to the highest-id usage
                        // session; with no link, the query's default value is used.
                        int lastUsageSessionId = usageSessions.OrderByDescending(us => us.Id).Select(usageSession => usageSession.Id).First();
                        order.HostId = await cx.UsageUserSession
                            .Where(a => a.UsageSessionId == lastUsageSessionId)
                            .Select(a => a.UserSession.HostId)
                            .FirstOrDefaultAsync(ct);
                    }

                    // One order line is created per usage session, and the order total and tax are
                    // the sums of these lines.
                    var orderLines = usageSessions.Select(usageSession => usageSession.Id).Select(usageSessionId => OrderLineSessionCreate(usageSessionId, cx)).ToList();
                    order.Total = orderLines.Sum(ol => ol.Total);
                    order.Tax = orderLines.Sum(ol => ol.TaxTotal);
                    order.OrderLines.UnionWith(orderLines);

                    IEnumerable<Payment> payments = null;
                    if (autoPayUsageSession && order.Total > 0)
                    {
                        // The balance is rounded to two decimals before use. Example: a balance of
                        // 7.456 becomes 7.46; with an order total of 10, the payment is 7.46, and
                        // a balance of 15 would pay exactly 10.
                        var depositBalance = Math.Round(DepositBalanceGet(usageState.UserId, cx, false), 2);
                        if (depositBalance > 0)
                        {
                            var amount = depositBalance <= order.Total ? depositBalance : order.Total;
                            payments = new List<Payment>
                            {
                                new Payment() { Amount = amount, AmountReceived = amount, UserId = usageState.UserId, PaymentMethodId = -3 }
                            };
                        }
                    }

                    InvoiceCreateFromNewOrder(order, payments, cx, transaction, false, true, true);

                    if (usageState.IsGuest)
                    {
                        // The cast to decimal? lets a sum over no rows come back as null, which
                        // then becomes 0.
                        var outstanding = (await cx.Invoices
                            .Where(x => x.UserId == usageState.UserId)
                            .Where(x => x.Status != InvoiceStatus.Paid)
                            .Select(x => (decimal?)x.Outstanding)
                            .SumAsync(ct)).GetValueOrDefault();

                        var hasActiveAssets = await cx.AssetTransactions.AnyAsync(at => at.UserId == usageState.UserId && at.IsActive, ct);

                        // A guest is joined only when nothing is outstanding and no asset is still
                        // active.
                        if (!hasActiveAssets && outstanding == 0)
                        {
                            try
                            {
                                // The event cache taken before the join is restored after it,
                                // replacing what the join left there; if the join throws, the
                                // restore is skipped.
                                var eventCache = cx.GetEventCache();
                                joinedGuestId = GuestJoin(usageState.UserId, cx, out guestUser);
                                cx.SetEventCache(eventCache);
                            }
                            catch (ArgumentException ex)
                            {
                                // This exception is only logged, so the invoice still commits.
                                Logger.LogError(ex, "Guest join error. The guest is already joined.");
                            }
                        }
                    }

                    transaction.Commit();
                }
                cx.IsEventsCached = false;
                cx.RaiseEventCache();
            }

            // The balance events are scheduled after the context is disposed; for a joined guest,
            // the joined id's balance event and a balance-close event follow.
            ScheduleUserBalanceEvent(usageState.UserId);
            if (usageState.IsGuest && joinedGuestId.HasValue)
            {
                if (guestUser != null)
                    OnPostUserUpdate(guestUser);
                ScheduleUserBalanceEvent(joinedGuestId.Value);
                RaiseUserBalanceClose(new UserBalanceCloseEventArgs(usageState.UserId));
            }
        }
    }
}
