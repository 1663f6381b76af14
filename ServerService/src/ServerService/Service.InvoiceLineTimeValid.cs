/*
 * Finds the time invoice lines a user can use at a given moment. One database query loads the
 * user's lines that are not voided, depleted or deleted, together with their product's expiration
 * and use-period settings, the first usage time, and whether any usage belongs to an inactive
 * session. Lines can be limited by host group, and are sorted by use order and then creation time.
 * Weekly day-time windows are loaded for each product time. Each line is then checked in memory
 * against its one-time period, expiration rules and weekly window.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Models;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Microsoft.Extensions.Hosting;
using SharedLib;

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
        IGizmoDbContextProviderConcrete,
        IEventSource,
        IClientEventMessageProcessorService,
        IDatabaseLogService,
        IDatabaseTransactionsService
    {

        /// <summary>
        /// The caller supplies the context and its lifetime; results are read with no tracking, so
        /// the returned entities are detached from it.
        /// </summary>
        private IEnumerable<InvoiceLineTime> InvoiceLineTimeValidGet(int userId, int? hostGroupId, DateTime currentTime, DefaultDbContext cx)
        {
            ThrowIfContextIsNull(cx);
            // The projection brings the product's settings and usage facts along with each line,
            // so the in-memory checks below need no further loading per line.
            var query = cx.InvoiceLineTime
                          .AsNoTracking()
                          .Where(il => il.UserId == userId)
                          .Select(il => new
                          {
                              InvoiceLine = il,
                              il.Product.ExpirationOptions,
                              il.Product.ExpireFromOptions,
                              il.Product.ExpireAfterType,
                              il.Product.ExpiresAfter,
                              il.Product.ExpireAtDayTimeMinute,
                              il.Product.UseOrder,
                              il.CreatedTime,
                              FirstUsageDate = il.Usages.OrderBy(x => x.CreatedTime).Select(x => (DateTime?)x.CreatedTime).FirstOrDefault(),
                              IsUsedOnMultipleSessions = il.Usages.Any(usage => !usage.UsageSession.IsActive),
                              HasUsePeriod = il.Product.UsePeriod != null,
                              UsePeriodStart = il.Product.UsePeriod != null ? il.Product.UsePeriod.StartDate : default(DateTime?),
                              UsePeriodEnd = il.Product.UsePeriod != null ? il.Product.UsePeriod.EndDate : default(DateTime?),
                              UsePeriodOptions = il.Product.UsePeriod != null ? il.Product.UsePeriod.Options : PeriodOptionType.None
                          })
                          .Where(il => !il.InvoiceLine.IsVoided && !il.InvoiceLine.IsDepleted && !il.InvoiceLine.IsDeleted);

            // With a null host group no host filter applies; otherwise only a matching group entry
            // flagged IsDisallowed removes the product.
            if (hostGroupId != null)
                query = query.Where(x => !x.InvoiceLine.Product.DisallowedHostsGroup.Any(hg => hg.HostGroupId == hostGroupId.Value && hg.IsDisallowed));

            // The in-memory filter keeps this order, so the caller gets lines in use order, oldest
            // first within the same order.
            query = query.OrderBy(x => x.UseOrder).ThenBy(x => x.CreatedTime);

            var il1 = query.ToList();

            // For each distinct ProductTimeId on weekly-repeating lines, one query loads period
            // days whose ProductTimePeriodId equals that key. Rows for the same weekday are
            // merged, giving product time → weekday → second-of-day ranges.
            var productTimePeriods = il1.Where(x => x.HasUsePeriod
                                             && x.UsePeriodOptions.HasFlag(PeriodOptionType.RepeatsWeekly))
                                        .GroupBy(x => x.InvoiceLine.ProductTimeId)
                                        .ToDictionary(productTime => productTime.Key,
                                                      y => cx.ProductTimePeriodDays
                                                      .AsNoTracking()
                                                      .Include(x=>x.Times)
                                                      .Where(periodDay => periodDay.ProductTimePeriodId == y.Key)
                                                      .ToList()
                                                      .GroupBy(x => x.Day)
                                                           .ToDictionary(day => day.Key,
                                                                days => days.SelectMany(e => e.Times.Select(t => new InvoiceLineTimeDayTimePeriod(t.StartSecond, t.EndSecond)))));

            var day = currentTime.DayOfWeek;
            // Seconds since midnight, e.g. 14:30 gives 52200.
            var currentDaySecond = currentTime.TimeOfDay.TotalSeconds;
            var il2 = il1.Where(il =>
            {
                
                // A one-time period is valid in [start, end); a null bound compares false and so
                // rejects nothing.
                if (il.UsePeriodOptions.HasFlag(PeriodOptionType.RepeatsOnce))
                {
                    if (currentTime >= il.UsePeriodEnd) 
                        return false;
                    if (currentTime < il.UsePeriodStart) 
                        return false;
                }

                if (il.ExpirationOptions.HasFlag(ProductTimeExpirationOptionType.Immediately) && il.IsUsedOnMultipleSessions)
                    return false;

                if (il.ExpirationOptions.HasFlag(ProductTimeExpirationOptionType.ExpiresAfter))
                {
                    // With invoice-created expiry, a line created at 10:00 with a 2-hour span is
                    // rejected from 12:00 on, because the comparison is >=.
                    var expirationSpan = GetExpirationSpan(il.ExpireAfterType, il.ExpiresAfter);

                    switch (il.ExpireFromOptions)
                    {
                        case ExpireFromOptionType.InvoiceCreated:
                            if (currentTime.Subtract(il.InvoiceLine.CreatedTime) >= expirationSpan) return false;
                            break;
                        case ExpireFromOptionType.ProductUseStarted:
                            // A line never used has no start point here, so it cannot expire by
                            // use.
                            if (il.FirstUsageDate != null)
                            {
                                if (currentTime.Subtract(il.FirstUsageDate.Value) >= expirationSpan) return false;
                            }
                            break;
                    }
                }
                                
                if (il.UsePeriodOptions.HasFlag(PeriodOptionType.RepeatsWeekly))
                {
                    // The line is rejected only if today has ranges and none contains the current
                    // second, inclusive at both ends; missing product or weekday entries leave it
                    // valid.
                    if (productTimePeriods.TryGetValue(il.InvoiceLine.ProductTimeId, out var periodsDay))
                    {
                        if (periodsDay.TryGetValue(day, out var daytimePeriods))
                        {
                            if (!daytimePeriods.Any(x => currentDaySecond >= x.StartSecond && currentDaySecond <= x.EndSecond))
                                return false;
                        }
                    }
                }

                if (il.ExpirationOptions.HasFlag(ProductTimeExpirationOptionType.ExpireAtDayTime))
                {
                    // Without invoice-created expiry the clock starts at first use, so an unused
                    // line skips this check.
                    var startTime = il.ExpireFromOptions == ExpireFromOptionType.InvoiceCreated ? il.CreatedTime : il.FirstUsageDate;
                    if (startTime != null)
                    {
                        var diff = currentTime.Subtract(startTime.Value);
                        // Twenty-four hours or more after the start always expires, whatever the
                        // day time.
                        if (diff.TotalHours >= 24)
                            return false;

                        var timeFromEndTimeToStarted = TimeSpan.FromMinutes(il.ExpireAtDayTimeMinute);
                        var currentTimeOfDay = currentTime.TimeOfDay;
                        var startTimTimeOfDay = startTime.Value.TimeOfDay;

                        TimeSpan untilExpiration;
                        // Time from the start's time of day to the next expiry time of day: start
                        // 22:00, expiry minute 120 (02:00) gives 24h − 20h = 4h; start 01:00 gives
                        // 1h; equal times give a full 24h.
                        if (startTimTimeOfDay >= timeFromEndTimeToStarted)
                        {
                            untilExpiration = TimeSpan.FromHours(24) - (startTimTimeOfDay - timeFromEndTimeToStarted);
                        }
                        else
                        {
                            untilExpiration = timeFromEndTimeToStarted - startTimTimeOfDay;
                        }

                        TimeSpan sinceStart;
                        // Clock time since start, wrapping past midnight: start 22:00, now 01:00
                        // gives 24h − 21h = 3h.
                        if (startTimTimeOfDay >= currentTimeOfDay)
                        {
                            sinceStart = TimeSpan.FromHours(24) - (startTimTimeOfDay - currentTimeOfDay);
                        }
                        else
                        {
                            sinceStart = (currentTimeOfDay - startTimTimeOfDay);
                        }
                                                
                        // In the example above, 4h until expiry ≥ 3h elapsed, so the line stays
                        // valid.
                        if (untilExpiration >= sinceStart)
                            return true;
                        return false;
                    }
                }

                return true;
            });

            // Only the invoice line entities are returned; the projected product fields are
            // dropped.
            return il2.Select(x => x.InvoiceLine).ToList();
        }
    }
}
