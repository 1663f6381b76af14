/*
 * Computes per-user balances from the database and stores them in in-memory caches. UserBalanceGet
 * lets an optional handler supply the result first; otherwise it aggregates deposits, points,
 * unpaid invoices, active usage and time products per user. It then picks each user's bill profile
 * through host-group pricing and derives the available credited time from the bill rates. The map
 * goes to the handler's post step and is then written into the global cache or a per-host-group
 * cache, with stale entries cleared according to which filters were passed.
 */
using CommandLine;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using MessagePack;
using MessagePack.Resolvers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography.Pkcs;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Web;
using System.Xml.Linq;
using static System.Net.Mime.MediaTypeNames;
using CoreLib;
using SharedLib;

namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, Microsoft.Extensions.Hosting.IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, Gizmo.DAL.IDBRepository, Gizmo.DAL.Contexts.IGizmoDbContextProviderConcrete, Gizmo.Server.Services.Repositories.IEventSource, Gizmo.Server.Services.IClientEventMessageProcessorService, Gizmo.Server.Services.Repositories.IDatabaseLogService, Gizmo.Server.Services.Repositories.IDatabaseTransactionsService
    {
        /// <summary>
        /// A null userId covers every member, and a null hostGroupId lets each user's own session
        /// or reservation choose the host group. Returns a map keyed by user id.
        /// </summary>
        private Dictionary<int, UserBalance> UserBalanceGet(int? userId, int? hostGroupId, DefaultDbContext cx)
        {
            ThrowIfContextIsNull(cx);

            // The user entity is kept so that only that user's group is loaded further down; the
            // host group lookup result is discarded.
            UserMember userEntity = null;
            if (userId.HasValue)
                userEntity = cx.DemandFind<UserMember>(userId.Value);
            if (hostGroupId.HasValue)
                cx.DemandFind<HostGroup>(hostGroupId.Value);

            Dictionary<int, UserBalance> userBalanceMap = null;
            // With no handler the null-conditional yields null, which is not true, so the balances
            // are computed here. When the handler returns true, the map it assigned through ref is
            // used as is.
            if (UserBalanceHandler?.PreBalanceHandle(userId, hostGroupId, cx, ref userBalanceMap) != true)
            {
                // Truncated to whole seconds and shared by the time-product state and the
                // available-time calculation, so both see the same instant.
                var currentTime = InternalDate.Now.WithoutMilliSeconds();

                var deposits = cx.DepositTransactions
                .AsNoTracking();
                if (userId is not null)
                {
                    deposits = deposits.Where(x => x.UserId == userId);
                }
                // The newest deposit transaction (highest Id) holds the running balance. For
                // example, Id 3 with balance 10 and Id 7 with balance 25 give 25. Users with no
                // deposits are absent and read as 0 later.
                Dictionary<int, decimal> deposit = deposits.GroupBy(x => x.UserId)
                    .Select(x => new { UserId = x.Key, Balance = x.OrderByDescending(trx => trx.Id).FirstOrDefault().Balance })
                    .ToDictionary(x => x.UserId, x => x.Balance);

                var points = cx.PointsTransaction
                .AsNoTracking();
                if (userId is not null)
                {
                    points = points.Where(x => x.UserId == userId);
                }
                // Points use the same latest-transaction rule as deposits.
                Dictionary<int, int> point = points.GroupBy(x => x.UserId)
                    .Select(x => new { UserId = x.Key, Balance = x.OrderByDescending(trx => trx.Id).FirstOrDefault().Balance })
                    .ToDictionary(x => x.UserId, x => x.Balance);


                var invoice = cx.Invoices
                .AsNoTracking();
                if (userId is not null)
                {
                    invoice = invoice.Where(x => x.UserId == userId);
                }
                // Sums Outstanding over each user's invoices that are neither voided nor Paid.
                Dictionary<int, decimal> unpaidInvoices = invoice.Where(x => !x.IsVoided && x.Status != InvoiceStatus.Paid)
                    .Select(x => new { x.UserId, x.Outstanding })
                    .GroupBy(x => x.UserId)
                    .ToDictionary(x => x.Key, x => x.Sum(x => x.Outstanding));

                var invoiceLines = cx.InvoiceLineSession
                .AsNoTracking().AsQueryable();
                if (userId is not null)
                {
                    invoiceLines = invoiceLines.Where(x => x.UserId == userId);
                }
                // Each qualifying session line adds its parent invoice's Outstanding, and the line
                // itself and the invoice must both be unvoided. The total is reported as
                // OnInvoicedUsage but is not subtracted from Balance.
                Dictionary<int, decimal> unpaidUsageSessions = invoiceLines
                    .Where(il => !il.IsVoided && !il.Invoice.IsVoided && il.Invoice.Status != InvoiceStatus.Paid)
                    .Select(x => new { UserId = (int)x.UserId, x.Invoice.Outstanding })
                    .GroupBy(x => x.UserId)
                    .ToDictionary(x => x.Key, x => x.Sum(x => x.Outstanding));


                var unpaidActiveUsageSessions = cx.UsageSessions
                .AsNoTracking();
                if (userId is not null)
                {
                    unpaidActiveUsageSessions = unpaidActiveUsageSessions.Where(x => x.UserId == userId);
                }
                // Uncommitted cost of running sessions, taken from each active session's current
                // usage record.
                Dictionary<int, decimal> unpaidUsageActiveSessions = unpaidActiveUsageSessions
                    .Where(x => x.IsActive).GroupBy(x => x.UserId)
                    .ToDictionary(x => x.Key, x => x.Sum(x => x.CurrentUsage.Outstanding));

                // The time-product and fixed-time states are summed per user into TimeProduct and
                // TimeFixed below.
                var productTimeBalance = InvoiceLineTimeStateGet(userId, hostGroupId, currentTime, cx);

                var productTimeFixedBalance = InvoiceLineTimeFixedStateGet(userId, cx);

                // Loaded into memory once so the per-user seconds can be summed by usage session
                // id without further queries.
                var userUsageList = cx.UsageRate.AsNoTracking().Where(x => x.UsageSession.IsActive)
                .Where(x => userId == null || x.UserId == userId)
                .Select(usage => new { usage.BillProfileStamp, usage.BillRateId, usage.UsageSessionId, usage.Id, usage.Seconds })
                .ToList();

                var usersMember = cx.UsersMember.AsNoTracking();

                if (userId is not null)
                {
                    usersMember = usersMember.Where(x => x.Id == userId);
                }

                //HOST GROUPS
                var joined = cx.HostGroupBillProfile.Select(hg => new { hg.HostGroupId, hg.UserGroupId, hg.BillProfileId });
                // Nested lookup from host group to user group to bill profile. It is used to
                // override a user group's default bill profile when the user sits in that host
                // group.
                var hostGroupPricing = joined.ToList().GroupBy(x => x.HostGroupId)
                    .ToDictionary(x => x.Key, x => x.ToDictionary(x => x.UserGroupId, x => x.BillProfileId));

                // Maps each reserved guest whose reserved host belongs to a host group onto that
                // host group. This is the fallback when the guest has no active session.
                var reservedGuest = usersMember.OfType<UserGuest>()
                    .Where(guest => guest.IsReserved)
                    .Where(guest => guest.ReservedHostId != null)
                    .Where(guest => guest.ReservedHost.HostGroupId != null)
                    .Select(guest => new { guest.Id, ReservedHostGroupId = guest.ReservedHost.HostGroupId.Value })
                    .ToDictionary(x => x.Id, x => x.ReservedHostGroupId);



                //USER GROUP
                var userGroups = cx.UserGroups.AsNoTracking().AsQueryable();
                if (userEntity is not null)
                {
                    userGroups = userGroups.Where(ug => ug.Id == userEntity.UserGroupId);
                }
                // Keyed by group id so each user below can find group defaults with one lookup.
                var userGroupsTable = userGroups.Select(ug => new { ug.Id, ug.IsNegativeBalanceAllowed, ug.BillProfileId, ug.CreditLimit, ug.CreditLimitOptions, ug.BillingOptions }).ToDictionary(x => x.Id, x => x);

                var activeUsageSessions = cx.UsageSessions.AsNoTracking().Include(s => s.CurrentUsage).Where(s => s.IsActive);
                if (userId is not null)
                    activeUsageSessions = activeUsageSessions.Where(us => us.UserId == userId);

                // Keyed by UserId, so ToDictionary needs at most one active usage session per
                // user.
                var activeUsageSessionsTable = activeUsageSessions.Select(s => new { s.Id, s.UserId, s.NegativeSeconds, s.CurrentUsage }).ToDictionary(x => x.UserId, x => x);

                var activeUserSessions = cx.Sessions.AsNoTracking().Where(s => s.State.HasFlag(SessionState.Active));
                // Not filtered by userId, so every active session is loaded even for a single-user
                // query; keyed by UserId in the same way.
                var activeUserSessionsTable = activeUserSessions.Select(s => new { s.UserId, s.Host.HostGroupId }).ToDictionary(x => x.UserId, x => x);

                var userBillRates = usersMember.Select(user => new { user.Id, user.UserGroupId, user.IsNegativeBalanceAllowed, user.BillingOptions })
                    .ToList()
                    .Select(user =>
                    {
                        userGroupsTable.TryGetValue(user.UserGroupId, out var userGroup);
                        activeUsageSessionsTable.TryGetValue(user.Id, out var activeSession);
                        activeUserSessionsTable.TryGetValue(user.Id, out var userSession);

                        int? reservedHostGroupId = reservedGuest.TryGetValue(user.Id, out var reservedGroupId) ? reservedGroupId : null;
                        // The host group comes from the explicit parameter first, then the host of
                        // the user's active session, then the guest reservation. For example, no
                        // parameter, a session on group 4 and a reservation on group 9 give 4.
                        int? userHostGroupId = hostGroupId ?? userSession?.HostGroupId ?? reservedHostGroupId;

                        // Starts from the user group's bill profile, which stays null if the group
                        // is missing.
                        int? billProfileId = userGroup?.BillProfileId;
                        // Host-group pricing replaces the profile only when that host group has an
                        // entry for the user's group.
                        if (userHostGroupId.HasValue
                            && hostGroupPricing.TryGetValue(userHostGroupId.Value, out var groupPricing)
                            && groupPricing.TryGetValue(user.UserGroupId, out var groupBillProfileId))
                            billProfileId = groupBillProfileId;

                        // User-level settings (negative balance, billing options) take precedence
                        // over the group's, and fall back to false or the default value.
                        return new
                        {
                            UserId = user.Id,
                            user.UserGroupId,
                            CreditLimit = userGroup?.CreditLimit ?? 0,
                            CreditLimitOption = userGroup?.CreditLimitOptions,
                            UsageSessionId = activeSession?.Id,
                            CurrentUsage = activeSession?.CurrentUsage,
                            IsNegativeBalanceAllowed = user.IsNegativeBalanceAllowed ?? userGroup?.IsNegativeBalanceAllowed ?? false,
                            NegativeSeconds = activeSession?.NegativeSeconds ?? 0,
                            HostGroupId = userHostGroupId,
                            ReservedHostGroupId = reservedHostGroupId,
                            Points = point.GetValueOrDefault(user.Id),
                            IsInSession = userSession != null,
                            IsReserved = reservedHostGroupId.HasValue,
                            BillProfileId = billProfileId,
                            BillingOptions = user.BillingOptions ?? userGroup?.BillingOptions ?? default
                        };
                    }).ToList();

                // Distinct bill profile ids, so the rates for each profile are fetched once
                // however many users share it.
                var billProfiles = userBillRates.Where(x => x.BillProfileId.HasValue)
                    .GroupBy(x => x.BillProfileId)
                    .Select(x => new { BillProfileId = x.Key })
                    .ToList();

                // The weekly and maximum maps are derived from the same rate values and are all
                // keyed by profile id for AvailableTimeGet.
                var billRatesMap = billProfiles.ToDictionary(x => x.BillProfileId, x => GetUserBillRate(x.BillProfileId));

                var billRatesWeeklyMap = billRatesMap.ToDictionary(x => x.Key, x => BillRateWeeklyMap(x.Value.Values));

                var billRateMaxMap = billRatesMap.ToDictionary(x => x.Key, x => BillRateMaxMap(x.Value.Values));

                // Builds the final record for every user in the filtered member set, including
                // users with no transactions, whose amounts then default to zero.
                userBalanceMap = userBillRates.ToDictionary(x => x.UserId, x =>
                {
                    var userDeposits = deposit.GetValueOrDefault(x.UserId);
                    var onInvoices = unpaidInvoices.GetValueOrDefault(x.UserId);
                    var onInvoicedUsage = unpaidUsageSessions.GetValueOrDefault(x.UserId);
                    var onUncommitedUsage = unpaidUsageActiveSessions.GetValueOrDefault(x.UserId);
                    // Adds AvailableSeconds across every time-product entry the user owns; the
                    // fixed-time sum works the same way.
                    var timeProduct = productTimeBalance.Where(p => p.Key == x.UserId).Sum(p => p.Value.Values.Sum(v => v.AvailableSeconds));
                    var timeFixed = productTimeFixedBalance.Where(p => p.Key == x.UserId).Sum(p => p.Value.Values.Sum(v => v.AvailableSeconds));
                    // Seconds already consumed in the user's active usage session. With no active
                    // session the id is null and nothing matches, giving 0.
                    var usageSeconds = userUsageList.Where(u => u.UsageSessionId == x.UsageSessionId).Sum(u => u.Seconds);
                    // Deposits minus unpaid invoices minus uncommitted usage. For example, 25 − 5
                    // − 3 = 17.
                    var balance = userDeposits - onInvoices - onUncommitedUsage;

                    return new UserBalance()
                    {
                        UserId = x.UserId,
                        Deposits = userDeposits,
                        Points = x.Points,
                        OnInvoices = onInvoices,
                        OnInvoicedUsage = onInvoicedUsage,
                        OnUncommitedUsage = onUncommitedUsage,
                        TimeProduct = timeProduct,
                        TimeFixed = timeFixed,
                        Balance = balance,
                        CreditLimit = x.CreditLimit,
                        AvailableCreditedTime = AvailableTimeGet(balance,
                            x.CreditLimit,
                            x.IsNegativeBalanceAllowed,
                            x.BillProfileId,
                            x.BillingOptions,
                            usageSeconds,
                            x.NegativeSeconds,
                            billRatesMap,
                            billRatesWeeklyMap,
                            billRateMaxMap,
                            currentTime)
                    };
                });
            }

            // Runs whether the map was computed here or supplied by PreBalanceHandle.
            UserBalanceHandler?.PostBalanceHandle(userId, hostGroupId, userBalanceMap, cx);

            // A host-group query writes into that group's own table, created on first use;
            // otherwise the global table is the target.
            var innerTable = hostGroupId.HasValue ? GROUPPED_USER_BALANCE_CACHE.GetOrAdd(hostGroupId.Value, x => new ConcurrentDictionary<int, UserBalance>()) : GLOBAL_USER_BALANCE_CACHE;

            // A full refresh with no filters drops every per-group table, because their entries
            // were priced under older data.
            if (!userId.HasValue && !hostGroupId.HasValue)
            {
                GROUPPED_USER_BALANCE_CACHE.Clear();
            }

            ConcurrentDictionary<int, UserBalance> specializedMap;
            // Refreshing a whole host group empties its table first, so users no longer returned
            // do not linger.
            if (!userId.HasValue && hostGroupId.HasValue && GROUPPED_USER_BALANCE_CACHE.TryGetValue(hostGroupId.Value, out specializedMap))
            {
                specializedMap.Clear();
            }

            // A global single-user refresh removes that user from every group table, so stale
            // group-priced balances are not served.
            if(userId.HasValue && !hostGroupId.HasValue)
            {
                foreach(var set in GROUPPED_USER_BALANCE_CACHE)
                {
                    set.Value.TryRemove(userId.Value, out UserBalance userBalance);
                }
            }

            foreach (var BALANCE in userBalanceMap)
            {
                // Inserts new users or overwrites existing entries with the freshly computed
                // balance object.
                innerTable.AddOrUpdate(BALANCE.Key, k => BALANCE.Value, (k, e) => BALANCE.Value);
            }

            return userBalanceMap;
        }
    }
}
