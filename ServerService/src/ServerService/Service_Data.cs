/*
 * Repairs inconsistent database records in a single pass and saves them once at the end. The
 * records fixed are bill rates with out-of-range values, bill profiles without exactly one default
 * rate, broken stock links, unpaid zero-total invoices, stale order statuses, guest sessions and
 * usage sessions, the default user group, deleted guests and active asset transactions of
 * unreserved guests. Most steps query the rows that break a rule, edit the tracked entities in one
 * context and mark the changed properties modified. Some steps call other service methods instead:
 * session state change, invoicing and asset check-in. Any exception that escapes is traced and
 * swallowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SharedLib;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Exceptions;

namespace ServerService
{
    public partial class Service
    {

        /// <summary>
        /// Runs every repair in a fixed order against one context. Later queries read the database,
        /// not the edits made in memory by earlier steps, because nothing is saved until the end.
        /// </summary>
        private void OnDbValidate()
        {
            try
            {
                // One context holds every edit, so all changes made through it are written by the
                // single SaveChanges at the end.
                using (var cx = this.GetDbNonProxyContext())
                {
                    // With automatic detection off, edits are only written if a property is
                    // flagged modified or the final DetectChanges call picks them up.
                    cx.ChangeTracker.AutoDetectChangesEnabled = false;

                    // The bill rate queries return the same tracked instance for a row. A rate
                    // with ChargeAfter -5 and Rate -2 is loaded twice and leaves with both set to
                    // 0.
                    var billRatesToFix = cx.BillRates.Where(x => x.ChargeAfter < 0).ToList();
                    foreach (var billRate in billRatesToFix)
                    {
                        billRate.ChargeAfter = 0;
                        cx.Entry(billRate).Property(x => x.ChargeAfter).IsModified = true;
                        if (TraceEnabled)
                            TraceMessage($"FIXED BILL RATE CHARGE AFTER. BILL RATE ID {billRate.Id}");
                    }
                    // ChargeEvery is raised to 1, not 0, so the rate always has a positive
                    // charging interval.
                    var billRatesToFix2 = cx.BillRates.Where(x => x.ChargeEvery <= 0).ToList();
                    foreach (var billRate in billRatesToFix2)
                    {
                        billRate.ChargeEvery = 1;
                        cx.Entry(billRate).Property(x => x.ChargeEvery).IsModified = true;
                        if (TraceEnabled)
                            TraceMessage($"FIXED BILL RATE CHARGE EVERY. BILL RATE ID {billRate.Id}");
                    }
                    var billRatesQuery = cx.BillRates;
                    var billRatesToFix3 = billRatesQuery.Where(x => x.Rate < 0).ToList();
                    foreach (var billRate in billRatesToFix3)
                    {
                        billRate.Rate = 0;
                        cx.Entry(billRate).Property(x => x.Rate).IsModified = true;
                        if (TraceEnabled)
                            TraceMessage($"FIXED BILL RATE. BILL RATE ID {billRate.Id}");
                    }
                    billRatesQuery = cx.BillRates;
                    var billRatesToFix4 = billRatesQuery.Where(x => x.StartFee < 0).ToList();
                    foreach (var billRate in billRatesToFix4)
                    {
                        billRate.StartFee = 0;
                        cx.Entry(billRate).Property(x => x.StartFee).IsModified = true;
                        if (TraceEnabled)
                            TraceMessage($"FIXED BILL RATE START FEE. BILL RATE ID {billRate.Id}");
                    }
                    billRatesQuery = cx.BillRates;
                    var billRatesToFix5 = billRatesQuery.Where(x => x.MinimumFee < 0).ToList();
                    foreach (var billRate in billRatesToFix5)
                    {
                        billRate.MinimumFee = 0;
                        cx.Entry(billRate).Property(x => x.MinimumFee).IsModified = true;
                        if (TraceEnabled)
                            TraceMessage($"FIXED BILL RATE MINIMUM FEE. BILL RATE ID {billRate.Id}");
                    }
                    // Groups charge steps by bill rate and keeps only groups with more than one
                    // step. ToList runs the grouping on the database before the groups are read in
                    // memory.
                    var duplicateSrs = cx.BillRateSteps.Where(x => x.Action == BillRateStepAction.Charge).GroupBy(x => x.BillRateId).Select(group => new
                    {
                        Count = group.Count(),
                        Groups = group.ToList()
                    }).Where(group => group.Count > 1).ToList().Select(group => group.Groups);

                    foreach (var duplicateSr in duplicateSrs)
                    {
                        // The first step of each group is kept out of the list. Every later step
                        // is reported to the trace.
                        var duplicateSrToDelete = duplicateSr.Skip(1).ToList();
                        duplicateSrToDelete.ForEach(bSr =>
                        {
                            if (TraceEnabled)
                                TraceMessage(
                                    string.Format("DUPLICATE BILL RATE STEP FOUND ID {0} BILL RATE ID {1}", bSr.Id,
                                        bSr.BillRateId));
                        });
                    }

                    // Include loads each profile's rates, so the counts below see all of them.
                    // Every profile must end with exactly one default rate.
                    cx.BillProfiles.Include(x => x.BillRates).ToList().ForEach(bp =>
                    {
                        var numDefaults = bp.BillRates.Where(x => x.IsDefault).Count();
                        var rateCount = bp.BillRates.Count();
                        // Covers both zero and several defaults. For example, three rates with two
                        // defaults all get cleared, the first becomes default, and all three are
                        // traced and marked modified.
                        if (numDefaults != 1)
                        {
                            if (rateCount > 0)
                            {
                                List<BillRate> billRates = bp.BillRates.ToList();
                                billRates.ForEach(billRate =>
                                {
                                    billRate.IsDefault = false;
                                });
                                BillRate selRate = billRates.First();
                                selRate.IsDefault = true;
                                billRates.ForEach(billRate =>
                                {
                                    if (TraceEnabled)
                                        TraceMessage(
                                            $"FIXED BILL PROFILE MULTIPLE DEFAULT. BILL PROFILE ID {bp.Id} BILL RATE ID {billRate.Id}");
                                    cx.Entry(billRate).Property(x => x.IsDefault).IsModified = true;
                                });
                            }
                            else
                            {
                                //Insert default bill rate if non exists.
                                var billRate = new BillRate()
                                {
                                    ChargeAfter = 0,
                                    ChargeEvery = 1,
                                    StartFee = 0,
                                    MinimumFee = 0,
                                    IsDefault = true,
                                };
                                // The new rate is only attached through the collection. The final
                                // DetectChanges call finds it as an added entity.
                                bp.BillRates.Add(billRate);
                            }
                        }
                    });
                    // A stock-controlled product needs a target product that is itself flagged as
                    // stock.
                    foreach (var product in cx.Products.Where(product => product.StockOptions.HasFlag(StockOptionType.StockControlled))
                        .ToArray())
                    {
                        var stockProduct = product.StockProductId.HasValue
                            ? cx.DemandFind<ProductBase>(product.StockProductId.Value)
                            : null;
                        // The comparison with true also catches a missing target. With no
                        // StockProductId, stockProduct is null, the expression is null, and the
                        // product is fixed.
                        if (stockProduct?.StockOptions.HasFlag(StockOptionType.IsStock) != true)
                        {
                            // StockControlled is cleared.
                            // IsStock is left as it stood.
                            product.StockOptions = product.StockOptions &
                                                   ~StockOptionType.StockControlled;
                            product.StockProductId = null;
                            cx.Entry(product).Property(x => x.StockOptions).IsModified = true;
                            cx.Entry(product).Property(x => x.StockProductId).IsModified = true;
                            if (TraceEnabled)
                                TraceMessage(
                                    $"Disabled stock for {product.Name} as target product {stockProduct?.Name} stock control disabled.");
                        }
                    }

                    // This query reads the stored flags. Products cleared in the loop above still
                    // had StockControlled in the database, so they are not selected again here.
                    foreach (var product in cx.Products.Where(product => product.StockProductId != null &&
                                                 !product.StockOptions.HasFlag(StockOptionType.StockControlled))
                        .ToArray())
                    {
                        var stockProduct = cx.DemandFind<ProductBase>(product.StockProductId.GetValueOrDefault());
                        product.StockProductId =
                            null; //Remove target product bcs stockcontrol is not enabled on this product.
                        cx.Entry(product).Property(x => x.StockProductId).IsModified = true;
                        if (TraceEnabled)
                            TraceMessage(
                                $"Removed traget product {stockProduct.Name} from {product.Name} as target different disabled.");
                    }

                    // Any invoice with a zero total that is not paid is marked paid.
                    cx.Invoices
                        .Where(invoice => (int)invoice.Status != (int)InvoiceStatus.Paid && invoice.Total == 0).ToList()
                        .ForEach(invoice =>
                        {
                            invoice.Status = InvoiceStatus.Paid;
                            cx.Entry(invoice).Property(e => e.Status).IsModified = true;
                            if (TraceEnabled)
                                TraceMessage($"Fixed zero amount invoice Id {invoice.Id} unpaid status.");
                        });

                    //Make sure all onhold orders with invoices are moved to accepted status.
                    var orders = cx.Orders.Where(order => (int)order.Status == (int)OrderStatus.OnHold && order.Invoices.Any()).ToList();
                    // Orders still on hold that already have an invoice are moved to accepted.
                    foreach (var order in orders)
                    {
                        order.Status = OrderStatus.Accepted;
                        cx.Entry(order).Property(e => e.Status).IsModified = true;
                        TraceMessage($"Fixed on-hold order status {order.Id}, new status 'accepted'");
                    }

                    //Make sure all delivered orders with settled invoices are set to status completed.
                    var completeOrders = cx.Orders.Where(order => (int)order.Status != (int)OrderStatus.Completed && order.IsDelivered && order.Invoices.Any(invoice => invoice.Total == 0 || (int)invoice.Status == (int)InvoiceStatus.Paid)).ToList();
                    foreach (var completeOrder in completeOrders)
                    {
                        completeOrder.Status = OrderStatus.Completed;
                        cx.Entry(completeOrder).Property(e => e.Status).IsModified = true;
                        TraceMessage($"Fixed accepted order status {completeOrder.Id}, new status 'completed'");
                    }

                    //Check for guest sessions which are valid but shouldnt be.
                    var activeSessions = cx.Sessions.Where(session => session.State.HasFlag(SessionState.IsGuestSession)).Where(session => session.User is UserGuest).Where(session => (session.User as UserGuest).IsJoined || (session.User as UserGuest).IsReserved == false).Select(session => session.Id).ToList();
                    foreach (var activeSessionId in activeSessions)
                    {
                        // The context is passed along, so the state change is part of the single
                        // save at the end.
                        UserSessionSetState(activeSessionId, SessionState.Invalid, cx);
                        if (TraceEnabled)
                            TraceMessage($"Fixed invalid guest session, session id {activeSessionId}");
                    }

                    // An active usage session of a guest who is not reserved is deactivated.
                    foreach (UsageSession usageSession in cx.UsageSessions.Where(us => us.IsActive).Where(us => us.User is UserGuest && !(us.User as UserGuest).IsReserved).ToList())
                    {
                        usageSession.IsActive = false;
                        cx.Entry(usageSession).Property(us => us.IsActive).IsModified = true;
                        if (TraceEnabled)
                            TraceMessage($"Fixed non reserved active usage session Usage session id{usageSession.Id}");
                    }
                    // A usage session that already has an invoice line is deactivated. The Any
                    // subquery is translated into the same database query.
                    foreach (UsageSession usageSession in cx.UsageSessions.Where(us => us.IsActive &&
                                                                                 cx.InvoiceLineSession.Any(
                                                                                 il => il.UsageSessionId == us.Id))
                                                                             .ToList())
                    {
                        usageSession.IsActive = false;
                        cx.Entry(usageSession).Property(entry => entry.IsActive).IsModified = true;
                        if (TraceEnabled)
                            TraceMessage($"Fixed invoice active usage session. Usage session id {usageSession.Id}");
                    }

                    // Finds users with more than one active usage session and flattens all their
                    // session ids, including the first. A user with active sessions 7 and 9 gets
                    // both invoiced. The counts come from the database, so sessions deactivated
                    // above still count as active here.
                    var usageSessionIds = cx.UsageSessions.Where(usageSession => usageSession.IsActive).GroupBy(x => x.UserId)
                        .Select(group => new { Count = group.Count(), UsageSessionIds = group.Select(x => x.Id) })
                        .Where(group => group.Count > 1).ToList().SelectMany(group => group.UsageSessionIds);
                    foreach (var usageSessionId in usageSessionIds)
                    {
                        if (TraceEnabled)
                            TraceMessage($"Invoicing active usage session {usageSessionId}");
                        // A failed invoice is traced and the loop continues with the next session
                        // id.
                        try
                        {
                            UsageSessionInvoice(usageSessionId, false);
                        }
                        catch (Exception ex)
                        {
                            TraceMessage($"Could not invoice usage session {usageSessionId}", ex.Message);
                        }
                    }

                    // Runs only when no group carries the IsDefault option flag. It prefers the
                    // group whose IsDefault property is set, otherwise the first group.
                    if (!cx.UserGroups.Any(x => x.Options.HasFlag(UserGroupOptionType.IsDefault)))
                    {
                        // SingleOrDefault throws if more than one group has IsDefault set. The
                        // outer catch then handles it, and the pending changes are not saved.
                        var userGroupsToFix = cx.UserGroups.Where(x => x.IsDefault).SingleOrDefault() ?? cx.UserGroups.FirstOrDefault();
                        // XOR sets the flag here, because the check above found it absent on every
                        // group. This edit is not flagged, so the final DetectChanges call records
                        // it.
                        if (userGroupsToFix != null)
                            userGroupsToFix.Options = userGroupsToFix.Options ^ UserGroupOptionType.IsDefault;
                    }

                    // Every guest user flagged as deleted is restored.
                    var guestsQuery = cx.UsersGuest;
                    var guestsToFix = guestsQuery.Where(GUEST => GUEST.IsDeleted).ToList();
                    foreach (var guestToFix in guestsToFix)
                    {
                        guestToFix.IsDeleted = false;
                        cx.Entry(guestToFix).Property(ENTITY => ENTITY.IsDeleted).IsModified = true;
                    }

                    var assets = cx.AssetTransactions;
                    // Selects active asset transactions that belong to unreserved guests.
                    var orphanedAssets = assets.Where(transaction =>
                        transaction.IsActive &&
                        transaction.User is UserGuest
                        && !(transaction.User as UserGuest).IsReserved).ToList();
                    foreach (var asset in orphanedAssets)
                    {
                        TraceMessage("Checking in orphaned asset " + asset.AssetTypeName);
                        // Only AssetException is caught per asset. Any other exception leaves
                        // through the outer catch before SaveChanges.
                        try
                        {
                            AssetCheckIn(asset.AssetId);
                        }
                        catch (AssetException ex)
                        {
                            TraceException(ex);
                        }
                    }

                    // Needed because automatic detection is off. It picks up edits that were not
                    // flagged, such as the added bill rate and the user group option change.
                    cx.ChangeTracker.DetectChanges();
                    cx.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                // Traced and swallowed, so callers see no failure. The pending changes in this
                // context are lost.
                TraceException(ex);
            }
        }
    }
}
