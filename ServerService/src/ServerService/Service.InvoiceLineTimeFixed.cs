/*
 * Reads a user's fixed-time invoice lines from the database and works out when a time product can
 * next be used. InvoiceLineTimeFixedValidGet and InvoiceLineTimeFixedStateGet both run untracked
 * queries over cx.InvoiceLineTimeFixed and keep only lines that are not deleted, depleted or
 * voided. The second of them projects each line into an InvoiceLineTimeFixedState with total and
 * used seconds, grouped by user and then by line id. InvoiceLineTimeWillValidateAfter works on an
 * InvoiceLineTimeState already in memory: it checks the expiration rules first and then the use
 * periods, returns the wait in seconds, and reports the remaining lifetimes through its out
 * parameters.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;

using CoreLib;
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
                             IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
    {
        /// <summary>
        /// Returns the lines of userId whose IsDeleted, IsDepleted and IsVoided are all false.
        /// DemandFind runs before the query, so the user is looked up even when they have no lines;
        /// an empty list comes back when nothing matches.
        /// </summary>
        private IEnumerable<InvoiceLineTimeFixed> InvoiceLineTimeFixedValidGet(int userId, DefaultDbContext cx)
        {
            // sanity checks
            ThrowIfContextIsNull(cx);
            // demand user
            cx.DemandFind<UserMember>(userId);
            // get query
            IQueryable<InvoiceLineTimeFixed> query = cx.InvoiceLineTimeFixed.AsNoTracking();
            // filter by user id
            query = query.Where(x => x.UserId == userId);
            // filter the valid
            query = query
                .Where(x => x.IsDeleted == false)
                .Where(x => x.IsDepleted == false)
                .Where(x => x.IsVoided == false);
            // ToList executes the query here, so the caller gets loaded entities rather than a
            // deferred query bound to cx.
            List<InvoiceLineTimeFixed> invoiceLineTimeFixeds = query.ToList();
            // done
            return invoiceLineTimeFixeds;
        }
        /// <summary>
        /// Builds usage state for the valid lines of one user, or of all users when userId is null.
        /// The outer key is the user id and the inner key the line id; a user with no valid lines
        /// gets no entry, so an empty dictionary means none were found.
        /// </summary>
        private Dictionary<int, Dictionary<int, InvoiceLineTimeFixedState>> InvoiceLineTimeFixedStateGet(int? userId, DefaultDbContext cx)
        {
            // sanity checks
            ThrowIfContextIsNull(cx);
            // get query
            IQueryable<InvoiceLineTimeFixed> invoiceLinesQuery = cx.InvoiceLineTimeFixed.AsNoTracking();
            // The projection is composed on the IQueryable, so the usage ordering, Any and Sum
            // below are part of the database query instead of loading each line's Usages
            // collection.
            var query =
                from il in invoiceLinesQuery
                select new
                {
                    // FirstUsageDate is the CreatedTime of the earliest usage, or the default
                    // value when there are none; TotalSeconds counts Quantity bill cycles, so a
                    // Quantity of 3 gives three times BILL_CYCLE_SECONDS; SecondsUsed falls back
                    // to 0 when the line has no usages.
                    il.Id,
                    il.IsDeleted,
                    il.IsDepleted,
                    il.IsVoided,
                    il.UserId,
                    il.CreatedTime,
                    FirstUsageDate = il.Usages.OrderBy(x => x.CreatedTime).Select(x => x.CreatedTime).FirstOrDefault(),
                    TotalSeconds = (double)il.Quantity * BILL_CYCLE_SECONDS,
                    SecondsUsed = il.Usages.Any() ? il.Usages.Sum(x => x.Seconds) : 0
                };
            // filter by user id
            if (userId.HasValue)
            {
                // demand user
                cx.DemandFind<UserMember>(userId.Value);
                // The user filter is added only when userId is given, after the DemandFind call;
                // the validity filter below applies in both cases.
                query = query
                    .Where(x => x.UserId == userId);
            }
            // filter the valid
            query = query
                .Where(x => x.IsVoided == false)
                .Where(x => x.IsDepleted == false)
                .Where(x => x.IsDeleted == false);
            // The grouping runs in memory after ToList. InitialUsedSeconds is set to the same
            // stored total as UsedSeconds, so both start from the usage loaded from the database.
            var dic =
                query
                    .ToList()
                    .GroupBy(x => (int)x.UserId)
                    .ToDictionary(
                        x => x.Key,
                        y => y.ToDictionary(
                            il => il.Id,
                            il => new InvoiceLineTimeFixedState()
                            {
                                Id = il.Id,
                                UserId = il.UserId ?? 0,
                                TotalSeconds = il.TotalSeconds,
                                UsedSeconds = il.SecondsUsed,
                                InitialUsedSeconds = il.SecondsUsed,
                                PurchaseDate = il.CreatedTime,
                                FirstUsageDate = il.FirstUsageDate
                            }
                        )
                    );
            // done
            return dic;
        }
        /// <summary>
        /// Returns -1 when the line is expired or can never reach a usable window, -2 when it can
        /// be used now with no wait, and otherwise the seconds until it becomes usable. The out
        /// values give the seconds until the current day time period ends, the use period ends and
        /// the product expires; each stays null when that limit does not apply.
        /// </summary>
        private double InvoiceLineTimeWillValidateAfter(InvoiceLineTimeState invoiceLineTime,
            DateTime currentTime,
            out double? dayTimePeriodExpiresAfter, out double? usePeriodExpiresAfter, out double? productExpireAfter)
        {
            // The out parameters are cleared first, so every early return of -1 leaves them
            // assigned, as C# requires.
            dayTimePeriodExpiresAfter = null;
            usePeriodExpiresAfter = null;
            productExpireAfter = null;
            if (invoiceLineTime == null)
            {
                throw new ArgumentNullException("invoiceLineTime");
            }
            // handle case no day time periods provided
            if (invoiceLineTime.UsePeriodOptions.HasFlag(PeriodOptionType.DayTime) &&
                invoiceLineTime.UsePeriods.Count == 0)
            {
                // DayTime periods are requested but none are defined, so no window can ever open
                // and the line counts as expired.
                return -1;
            }
            double ret;
            // handle use period
            // check if use period expired
            if (invoiceLineTime.UsePeriodOptions.HasFlag(PeriodOptionType.UsePeriod))
            {
                // With no UsePeriodEnd the use period has no upper bound, and
                // usePeriodExpiresAfter stays null.
                if (invoiceLineTime.UsePeriodEnd.HasValue)
                {
                    DateTime usePeriodEnd = invoiceLineTime.UsePeriodEnd.Value.WithoutMilliSeconds();
                    // is the end of the use period expired
                    if (usePeriodEnd <= currentTime)
                    {
                        // already expired
                        return -1;
                    }
                    // Example: an end 90 minutes after currentTime gives 5400.
                    usePeriodExpiresAfter = usePeriodEnd.Subtract(currentTime).TotalSeconds;
                }
                // check if the product expires before the use period starts
                if (invoiceLineTime.ExpirationOptions.HasFlag(ProductTimeExpirationOptionType.ExpireAfter))
                {
                    // Rejects a line whose product lifetime runs out before its use period even
                    // starts, since it could then never be used. ExpireFromOptions is tested with
                    // HasFlag here, unlike the equality tests further down.
                    if (invoiceLineTime.UsePeriodStart.HasValue)
                    {
                        DateTime usePeriodStart = invoiceLineTime.UsePeriodStart.Value.WithoutMilliSeconds();
                        // calculate expire after TimeSpan
                        TimeSpan timeSpan = GetExpirationSpan(invoiceLineTime.ExpireAfterType, invoiceLineTime.ExpireAfter);
                        // check expire from options
                        if (invoiceLineTime.ExpireFromOptions.HasFlag(ExpireFromOptionType.PurchaseDate))
                        {
                            DateTime expireAfter = invoiceLineTime.PurchaseDate.WithoutMilliSeconds().Add(timeSpan);
                            // check if it expired before use period start
                            if (expireAfter <= usePeriodStart)
                            {
                                // already expired
                                return -1;
                            }
                        }
                        else if (invoiceLineTime.ExpireFromOptions.HasFlag(ExpireFromOptionType.FirstUsageDate))
                        {
                            // A line that was never used has no FirstUsageDate yet, so this check
                            // is skipped for it.
                            if (invoiceLineTime.FirstUsageDate.HasValue)
                            {
                                DateTime expireAfter = invoiceLineTime.FirstUsageDate.Value.WithoutMilliSeconds().Add(timeSpan);
                                // check if it expired before use period start
                                if (expireAfter <= usePeriodStart)
                                {
                                    // already expired
                                    return -1;
                                }
                            }
                        }
                    }
                }
            }

            // check expire from option
            // expire after option
            if (invoiceLineTime.ExpirationOptions.HasFlag(ProductTimeExpirationOptionType.ExpireAfter))
            {
                // GetExpirationSpan turns ExpireAfterType and ExpireAfter into the lifetime span
                // that is added to the start date.
                TimeSpan timeSpan = GetExpirationSpan(invoiceLineTime.ExpireAfterType, invoiceLineTime.ExpireAfter);
                // This is an exact equality test, so a value that combines the PurchaseDate and
                // FirstUsageDate flags matches neither branch and sets no productExpireAfter.
                if (invoiceLineTime.ExpireFromOptions == ExpireFromOptionType.PurchaseDate)
                {
                    DateTime expireAfter = invoiceLineTime.PurchaseDate.WithoutMilliSeconds().Add(timeSpan);
                    // check if it expired
                    if (currentTime >= expireAfter)
                    {
                        // already expired
                        return -1;
                    }
                    else
                    {
                        // Example: purchased at 10:00 with a 3 hour span gives an expiry of 13:00,
                        // so at 12:00 this is 3600.
                        productExpireAfter = expireAfter.Subtract(currentTime).TotalSeconds;
                    }
                }
                else if (invoiceLineTime.ExpireFromOptions == ExpireFromOptionType.FirstUsageDate)
                {
                    // An unused line counts its lifetime from now, so it cannot expire here, and
                    // productExpireAfter comes out at about the full span.
                    DateTime firstUsageDate = invoiceLineTime.FirstUsageDate ?? currentTime;
                    DateTime expireAfter = firstUsageDate.WithoutMilliSeconds().Add(timeSpan);
                    // check if it expired
                    if (currentTime >= expireAfter)
                    {
                        // already expired
                        return -1;
                    }
                    else
                    {
                        productExpireAfter = expireAfter.Subtract(currentTime).TotalSeconds;
                    }
                }
            }

            // expire at given day time 
            if (invoiceLineTime.ExpirationOptions.HasFlag(ProductTimeExpirationOptionType.ExpireAtDayTime))
            {
                // Any ExpireFromOptions value other than exactly PurchaseDate starts from
                // FirstUsageDate, which is null for an unused line; that skips this whole check.
                DateTime? expireStart = invoiceLineTime.ExpireFromOptions == ExpireFromOptionType.PurchaseDate ? invoiceLineTime.PurchaseDate : invoiceLineTime.FirstUsageDate;
                if (expireStart.HasValue)
                {
                    DateTime sDateTime = expireStart.Value.WithoutMilliSeconds();
                    TimeSpan dur = currentTime.Subtract(sDateTime);
                    // A day time expiry lies at most one day after its start, so 24 hours or more
                    // since the start always means expired.
                    if (dur.TotalHours >= 24)
                    {
                        // will be expired
                        return -1;
                    }
                    // calculate the remaining times
                    TimeSpan expectedEnd = TimeSpan.FromMinutes(invoiceLineTime.ExpireAtDayTimeMinute);
                    TimeSpan tod = currentTime.TimeOfDay;
                    TimeSpan dayStart = sDateTime.TimeOfDay;
                    TimeSpan expectedTotalUse;
                    // expectedTotalUse runs from the start's time of day to the expiry time of day
                    // and wraps past midnight. A start at 22:00 with ExpireAtDayTimeMinute 120
                    // (02:00) gives 24h − (22h − 2h) = 4h.
                    if (dayStart >= expectedEnd)
                    {
                        expectedTotalUse = TimeSpan.FromHours(24) - (dayStart - expectedEnd);
                    }
                    else
                    {
                        expectedTotalUse = expectedEnd - dayStart;
                    }
                    TimeSpan durDayTime;
                    // durDayTime is the part of the day elapsed since the start, wrapped the same
                    // way: at 23:30 after a 22:00 start it is 1.5h.
                    if (dayStart > tod)
                    {
                        durDayTime = TimeSpan.FromHours(24) - (dayStart - tod);
                    }
                    else
                    {
                        durDayTime = tod - dayStart;
                    }

                    // If more time has passed than the allowed span, the expiry time of day is
                    // already behind us.
                    if (expectedTotalUse >= durDayTime)
                    {
                        // In the example, 4h − 1.5h leaves 9000 seconds, rounded to whole seconds;
                        // the smaller of this and any ExpireAfter remainder becomes
                        // productExpireAfter.
                        double expectedFinalPeriod = Math.Round(expectedTotalUse.TotalSeconds - durDayTime.TotalSeconds);
                        if (productExpireAfter == null || expectedFinalPeriod < productExpireAfter)
                        {
                            productExpireAfter = expectedFinalPeriod;
                        }
                        // When the current time is exactly the expiry time, the remainder is 0 and
                        // the line counts as expired.
                        if (productExpireAfter <= 0)
                        {
                            // already expired
                            return -1;
                        }
                        // Not expired yet; use periods and day time periods are still checked
                        // below.
                    }
                    else
                    {
                        // already expired
                        return -1;
                    }
                }
            }

            // All expiry checks have passed at this point. -2 marks the line as usable now unless
            // a later start pushes it forward.
            ret = -2;

            // handle use period
            if (invoiceLineTime.UsePeriodOptions.HasFlag(PeriodOptionType.UsePeriod))
            {
                if (invoiceLineTime.UsePeriodStart.HasValue)
                {
                    // A use period start in the past or present leaves ret at -2.
                    DateTime usePeriodStart = invoiceLineTime.UsePeriodStart.Value.WithoutMilliSeconds();
                    // check if the usePeriodStart is in the future
                    if (usePeriodStart > currentTime)
                    {
                        // calculate the usePeriodsStart relative to current time
                        ret = usePeriodStart.Subtract(currentTime).TotalSeconds;
                    }
                }
            }
            // handle use periods by day time
            if (invoiceLineTime.UsePeriodOptions.HasFlag(PeriodOptionType.DayTime))
            {
                // means ==> check time periods
                if (ret > 0)
                {
                    // With a future use period start, the day time search runs from that moment,
                    // and ret keeps the shift so it can be added back later.
                    currentTime = currentTime.AddSeconds(ret);
                }
                // get day of week
                DayOfWeek dayOfWeek = currentTime.DayOfWeek;
                // get second of day
                double daySecond = currentTime.TimeOfDay.TotalSeconds;
                // try to find a use period for today
                InvoiceLineTimeDayTimePeriod foundDayTimePeriod = null;
                // This is set only when today's match has already begun, so that currentTime lies
                // inside it.
                bool foundDayTimePeriodInProgress = false;
                int i;
                // Scans up to seven days, starting with currentTime's day. i counts days ahead and
                // stays in step with dayOfWeek because the break comes before Next().
                for (i = 0; i <= 6; i++)
                {
                    // try finding a use period from now
                    if (invoiceLineTime.UsePeriods.ContainsKey(dayOfWeek))
                    {
                        // search period for today
                        // means ==> i == 0
                        if (i == 0)
                        {
                            // search for current time period
                            // but let's see if we are still in time period
                            foundDayTimePeriod = invoiceLineTime
                                .UsePeriods[dayOfWeek]
                                .OrderBy(x => x.EndSecond)
                                .Where(x => x.EndSecond > daySecond)
                                .FirstOrDefault();
                            // use usePeriod
                            if (foundDayTimePeriod != null)
                            {
                                // Today, only periods ending after daySecond qualify, and the one
                                // ending first is taken; a period ending exactly at daySecond is
                                // over. On later days the earliest start is taken.
                                foundDayTimePeriodInProgress = foundDayTimePeriod.StartSecond <= daySecond;
                            }
                        }
                        else
                        {
                            // search for next time period
                            foundDayTimePeriod = invoiceLineTime
                                .UsePeriods[dayOfWeek]
                                .OrderBy(x => x.StartSecond)
                                .FirstOrDefault();
                        }

                        // A day whose key exists but has no qualifying period lets the scan move
                        // on to the next day.
                        if (foundDayTimePeriod != null)
                        {
                            // found it
                            break;
                        }
                    }
                    dayOfWeek = dayOfWeek.Next();
                }

                // Inside a running period no wait is needed; only the seconds to its end are
                // reported.
                if (foundDayTimePeriodInProgress)
                {
                    // Example: a period ending at 64800 (18:00) with daySecond 61200 (17:00) gives
                    // 3600.
                    dayTimePeriodExpiresAfter = foundDayTimePeriod.EndSecond - daySecond;
                    ret = ret > 0 ? ret : -2;
                }
                else
                {
                    // When the scan found nothing, i becomes 7 and the day reached after seven
                    // Next() calls is used, so the date below lands seven days ahead at that day's
                    // earliest start.
                    if (foundDayTimePeriod == null)
                    {
                        i = 7;
                        foundDayTimePeriod = invoiceLineTime
                       .UsePeriods[dayOfWeek]
                       .OrderBy(x => x.StartSecond)
                       .FirstOrDefault();
                        // No period on that day either means no window exists, so the line is
                        // treated as expired.
                        if (foundDayTimePeriod == null)
                        {
                            // expired
                            return -1;
                        }
                    }

                    // nextDate is midnight of the current day, which may have been shifted, moved
                    // i days forward and then to the period's start second. Example: at Monday
                    // 10:00 with only a Tuesday 08:00 period, i is 1 and the wait is 79200
                    // seconds.
                    DateTime nextDate = new DateTime(currentTime.Year, currentTime.Month, currentTime.Day);
                    nextDate = nextDate.AddDays(i);
                    nextDate = nextDate.AddSeconds(foundDayTimePeriod.StartSecond);
                    // currentTime may have been moved forward to the use period start, so that
                    // shift is added back to give a result relative to the original time.
                    ret = (ret > 0 ? ret : 0) + nextDate.Subtract(currentTime).TotalSeconds;
                }
            }
            // Without the DayTime option, this is -2 or the wait until the use period starts.
            return ret;
        }
    }
}
