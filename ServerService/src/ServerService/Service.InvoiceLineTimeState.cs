/*
 * Builds the in-memory time-balance state for a user's or host group's purchased time products.
 * One query projects each invoice time line with its product's expiration and use-period settings
 * and its usage totals. Optional user and host-group filters and a live-status filter are added
 * before the rows are read. The expiration rules are then checked in memory against the supplied
 * current time. Day/time use periods are loaded for each remaining product time, and the result is
 * keyed by user id, then by invoice line id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;

using SharedLib;

using CoreLib;

using Gizmo;
using Gizmo.DAL;
using Gizmo.DAL.Entities;
using Gizmo.DAL.Contexts;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Gizmo.Server.Models;

namespace ServerService
{
    public partial class Service : IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService, IReportsService, ISettingsService, IApplicationExecutablesRepository, IProductsRepository, IGizmoDbContextProvider, IBackupService
    {
        /// <summary>
        /// The context must not be null. The current time is passed in rather than read here, so
        /// every expiration check in one call uses the same instant.
        /// </summary>
        private Dictionary<int, Dictionary<int, InvoiceLineTimeState>> InvoiceLineTimeStateGet(int? userId,
            int? hostGroupId, DateTime currentTime, DefaultDbContext cx)
        {
            ThrowIfContextIsNull(cx);

            // Quantity scales the product's minutes, so two units of a 30-minute product give 60
            // minutes times BILL_CYCLE_SECONDS. UsedSeconds is 0 when there are no usages.
            // IsUsedOnMultipleSessions is true once any usage belongs to a session that is no
            // longer active.
            var q1 = cx.InvoiceLineTime.AsNoTracking().Select(il => new
            {
                il.Id,
                il.IsDeleted,
                il.IsDepleted, il.IsVoided,
                il.UserId, il.CreatedTime,
                il.ProductTimeId,
                il.Product.ExpirationOptions,
                il.Product.ExpireFromOptions,
                il.Product.ExpireAfterType,
                il.Product.ExpiresAfter,
                il.Product.ExpireAtDayTimeMinute,
                il.Product.UseOrder,
                il.ProductName,
                TotalSeconds = (double)il.Product.Minutes * (double)il.Quantity * BILL_CYCLE_SECONDS,
                UsedSeconds = il.Usages.Any() ? il.Usages.Sum(x => x.Seconds) : 0,
                FirstUsageDate = il.Usages.OrderBy(x => x.CreatedTime).Select(x => (DateTime?)x.CreatedTime).FirstOrDefault(),
                IsUsedOnMultipleSessions = il.Usages.Any(usage => !usage.UsageSession.IsActive),
                HasUsePeriod = il.Product.UsePeriod != null,
                UsePeriodStart = il.Product.UsePeriod != null ? il.Product.UsePeriod.StartDate : default(DateTime?),
                UsePeriodEnd = il.Product.UsePeriod != null ? il.Product.UsePeriod.EndDate : default(DateTime?),
                UsePeriodOptions = il.Product.UsePeriod != null ? il.Product.UsePeriod.Options : PeriodOptionType.None,
                DisallowedHostsGroups = il.Product.DisallowedHostsGroup.Where(x => x.IsDisallowed).Select(x => x.HostGroupId),
            });
            if (userId.HasValue)
            {
                cx.DemandFind<UserMember>(userId.Value);
                q1 = q1.Where(x => x.UserId == userId);
            }
            if (hostGroupId.HasValue)
            {
                cx.DemandFind<HostGroup>(hostGroupId.Value);
                // Drops lines whose product marks the given host group as disallowed.
                q1 = q1.Where(product => !product.DisallowedHostsGroups.Contains(hostGroupId.Value));
            }

            // Voided, depleted and deleted lines never reach the in-memory rules.
            q1 = q1.Where(il => !il.IsVoided && !il.IsDepleted && !il.IsDeleted);

            // ToList runs the query, so the flag checks and time arithmetic below run on the
            // client.
            var list1 = q1.ToList().Where(il =>
            {
                if (il.UsePeriodOptions.HasFlag(PeriodOptionType.EndDate))
                {
                    // A line stops being valid at the period end itself, not after it.
                    if (il.UsePeriodEnd.HasValue && currentTime >= il.UsePeriodEnd.Value)
                        return false;
                }

                // For expire-at-logout products, any usage in an ended session counts as a logout,
                // so the line is dropped.
                if (il.ExpirationOptions.HasFlag(ProductTimeExpirationOptionType.ExpireAtLogout) && il.IsUsedOnMultipleSessions)
                    return false;

                if (il.ExpirationOptions.HasFlag(ProductTimeExpirationOptionType.ExpireAfterTime))
                {
                    var expirationSpan = GetExpirationSpan(il.ExpireAfterType, il.ExpiresAfter);
                    switch (il.ExpireFromOptions)
                    {
                        case ExpireFromOptionType.Purchase:
                            if (currentTime.Subtract(il.CreatedTime) >= expirationSpan)
                                return false;
                            break;
                        // A first-use product that has never been used cannot expire by elapsed
                        // time yet.
                        case ExpireFromOptionType.FirstUse:
                            if (il.FirstUsageDate.HasValue && currentTime.Subtract(il.FirstUsageDate.Value) >= expirationSpan)
                                return false;
                            break;
                    }
                }

                if (il.ExpirationOptions.HasFlag(ProductTimeExpirationOptionType.ExpireAtDayTime))
                {
                    // With first-use counting and no usage, the start is null and the line is
                    // kept.
                    var startDate = il.ExpireFromOptions == ExpireFromOptionType.Purchase ? il.CreatedTime : il.FirstUsageDate;
                    if (startDate.HasValue)
                    {
                        // Milliseconds are stripped so that the zero-elapsed check below can match
                        // a start recorded in the same second.
                        startDate = startDate.Value.WithoutMilliSeconds();
                        var elapsed = currentTime.Subtract(startDate.Value);
                        // A daily expiry can never be more than 24 hours away, so a full day or
                        // more since the start always means expired.
                        if (elapsed.TotalHours >= 24)
                            return false;
                        if (elapsed.TotalSeconds == 0)
                            return true;

                        var expireAt = TimeSpan.FromMinutes(il.ExpireAtDayTimeMinute);
                        var now = currentTime.TimeOfDay;
                        var start = startDate.Value.TimeOfDay;

                        // Both spans are measured forward from the start and wrap past midnight.
                        // For example, a 22:00 start with minute 360 (06:00) gives 8 hours until
                        // expiration. At 03:00 the time since the start is 5 hours, so the line is
                        // kept. At 07:00 it is 9 hours, so the line is dropped.
                        var untilExpiration = start >= expireAt ? TimeSpan.FromHours(24) - (start - expireAt) : expireAt - start;
                        var sinceStart = start > now ? TimeSpan.FromHours(24) - (start - now) : now - start;

                        // Equal spans keep the line, so it expires only after the configured
                        // minute.
                        return untilExpiration >= sinceStart;
                    }
                }

                return true;
            });

            // Periods are fetched with one query for each distinct product time. Each one is
            // grouped by weekday and flattened into start and end seconds.
            var productTimePeriods = list1.Where(x => x.HasUsePeriod)
                .GroupBy(x => x.ProductTimeId)
                .ToDictionary(x => x.Key, x =>
                {
                    var days = cx.ProductTimePeriodDays.AsNoTracking().Include(x => x.Times).Where(periodDay => periodDay.ProductTimePeriodId == x.Key).ToList();
                    return days.GroupBy(x => x.Day)
                           .ToDictionary(day => day.Key, times => times.SelectMany(e => e.Times.Select(t => new InvoiceLineTimeDayTimePeriod(t.StartSecond, t.EndSecond))));
                });

            // InitialUsedSeconds keeps the loaded usage beside UsedSeconds. Products without a use
            // period get an empty day map, so UsePeriods is never null.
            return list1
                .GroupBy(x => (int)x.UserId)
                .ToDictionary(user => user.Key, y => y.ToDictionary(
                    il => il.Id,
                    il => new InvoiceLineTimeState()
                    {
                        Id = il.Id,
                        UserId = il.UserId ?? 0,
                        ProductTimeId = il.ProductTimeId,
                        ProductName = il.ProductName,
                        UseOrder = il.UseOrder,
                        ExpirationOptions = il.ExpirationOptions,
                        ExpireFromOptions = il.ExpireFromOptions,
                        ExpireAfter = il.ExpiresAfter,
                        ExpireAfterType = il.ExpireAfterType,
                        ExpireAtDayTimeMinute = il.ExpireAtDayTimeMinute,
                        IsUsedOnMultipleSessions = il.IsUsedOnMultipleSessions,
                        PurchaseDate = il.CreatedTime,
                        FirstUsageDate = il.FirstUsageDate,
                        UsedSeconds = il.UsedSeconds,
                        InitialUsedSeconds = il.UsedSeconds,
                        TotalSeconds = il.TotalSeconds,
                        UsePeriodStart = il.UsePeriodStart,
                        UsePeriodEnd = il.UsePeriodEnd,
                        UsePeriodOptions = il.UsePeriodOptions,
                        UsePeriods = il.HasUsePeriod ? productTimePeriods[il.ProductTimeId] : new Dictionary<DayOfWeek, IEnumerable<InvoiceLineTimeDayTimePeriod>>(),
                        DisallowedHostsGroups = new HashSet<int>(il.DisallowedHostsGroups),
                    }
                ));
        }
    }
}
