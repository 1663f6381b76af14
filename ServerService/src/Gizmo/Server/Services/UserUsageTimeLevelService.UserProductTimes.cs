/*
 * Loads a user's time-product invoice lines as of a given time, drops those that can no longer be
 * used, and returns each remaining line as an InvoiceLineTimeState. One database query fetches the
 * lines with their invoice and product fields. Further queries, one per distinct ProductTimeId,
 * load the weekly day-time periods. The filter runs in memory over the loaded list and checks, in
 * order, the use-period end, single-session use, elapsed-span expiry and time-of-day expiry; a
 * line that fails any check is dropped. A remaining line carries its period table only when its
 * product has a use period, and otherwise gets an empty one.
 */
using Microsoft.EntityFrameworkCore;

using CoreLib;

using Gizmo.DAL.Contexts;
using Gizmo.Server.Models;

using SharedLib;

namespace Gizmo.Server.Services;

public sealed partial class UserUsageTimeLevelService
{
    /// <summary>
    /// currentTime is the one clock used by every expiry check below, so all lines are judged
    /// against the same instant.
    /// </summary>
    async Task<IEnumerable<InvoiceLineTimeState>> GetUserProductTimesAsync(DefaultDbContext dbContext, int userId,
        DateTime currentTime, CancellationToken cancellationToken)
    {
        // ToListAsync runs the projection in the database, so the checks below work on plain
        // values. DisallowedHostsGroups is reduced to host group ids only.
        var productTimes = await GetInvoiceLineTimesByUser(dbContext, userId, currentTime).Select(il
            => new
            {
                il.Id,
                UserId = il.InvoiceLine.Invoice.UserId,
                il.ProductTimeId,
                il.ProductName,
                il.ProductTime.UseOrder,
                il.IsConcurrencyEnforcementEnabled,
                il.ExpirationOptions,
                il.ExpireFromOptions,
                il.ExpireAfterType,
                il.ExpiresAfter,
                il.ExpireAtDayTimeMinute,
                il.IsUsedOnMultipleSessions,
                CreatedTime = il.InvoiceLine.Invoice.CreatedDate,
                il.FirstUsageDate,
                il.UsedSeconds,
                il.IsFixedFeature,
                il.ProductTime.HasUsePeriod,
                il.ProductTime.UsePeriodStart,
                il.ProductTime.UsePeriodEnd,
                il.ProductTime.UsePeriodOptions,
                il.TotalSeconds,
                DisallowedHostsGroups = il.ProductTime.DisallowedHostsGroups.Select(x => x.HostGroupId)
            }).ToListAsync(cancellationToken).ConfigureAwait(false);

        // Keyed by every ProductTimeId in the loaded lines, so the later lookup for lines with
        // HasUsePeriod always finds its key. Each key runs its own synchronous query filtered on
        // ProductTimePeriodId, and days with no rows are absent from the inner dictionary.
        Dictionary<int, Dictionary<DayOfWeek, IEnumerable<InvoiceLineTimeDayTimePeriod>>> productTimePeriods = productTimes
            .GroupBy(x => x.ProductTimeId)
            .ToDictionary(y => y.Key, y => dbContext.ProductTimePeriodDays.AsNoTracking()
                .Include(x => x.Times)
                .Where(periodDay => periodDay.ProductTimePeriodId == y.Key)
                .ToList()
                .GroupBy(x => x.Day)
                .ToDictionary(day => day.Key, times => times.SelectMany(e => e.Times.Select(t => new InvoiceLineTimeDayTimePeriod(t.StartSecond, t.EndSecond)))));

        return productTimes.Where(il =>
        {
            // A null UsePeriodEnd never drops the line. The end is checked only with this flag
            // unset.
            if (!il.UsePeriodOptions.HasFlag(PeriodOptionType.AddCurrentBalanceAfterPeriod))
            {
                if (il.UsePeriodEnd is DateTime usePeriodEnd && currentTime >= usePeriodEnd)
                {
                    return false;
                }
            }

            // A single-session line is dropped once it is marked as used on multiple sessions.
            if (il.ExpirationOptions.HasFlag(ProductTimeExpirationOptionType.UsedOnlyOnASingleSession)
                && il.IsUsedOnMultipleSessions)
            {
                return false;
            }

            if (il.ExpirationOptions.HasFlag(ProductTimeExpirationOptionType.ExpiresAfter))
            {
                // GetExpirationSpan turns the unit and count into a TimeSpan, and reaching the
                // span exactly already counts as expired.
                var expirationSpan = GetExpirationSpan(il.ExpireAfterType, il.ExpiresAfter);

                // Any other ExpireFromOptions value falls through with no elapsed-span check.
                switch (il.ExpireFromOptions)
                {
                    case ExpireFromOptionType.CreatedDate:
                        {
                            var isExpired = currentTime.Subtract(il.CreatedTime) >= expirationSpan;

                            if (isExpired == true)
                            {
                                return false;
                            }
                            break;
                        }
                    case ExpireFromOptionType.FirstUsage:
                        {
                            // A line that was never used has no start point yet, so it is kept
                            // however old its invoice is.
                            if (il.FirstUsageDate.HasValue)
                            {
                                bool isExpired = currentTime.Subtract(il.FirstUsageDate.Value) >= expirationSpan;

                                if (isExpired == true)
                                {
                                    return false;
                                }
                            }

                            break;
                        }
                }
            }

            if (il.ExpirationOptions.HasFlag(ProductTimeExpirationOptionType.ExpiresAtADayTime))
            {
                // For any option other than CreatedDate, the first usage is the reference. A null
                // reference skips this check, and the line is kept.
                var referenceTime = il.ExpireFromOptions == ExpireFromOptionType.CreatedDate ? il.CreatedTime : il.FirstUsageDate;

                if (referenceTime.HasValue)
                {
                    referenceTime = referenceTime.Value.WithoutMilliSeconds();
                    var expirationDiff = currentTime.Subtract(referenceTime.Value);

                    // Whatever the time of day, 24 hours or more past the reference ends the line.
                    if (expirationDiff.TotalHours >= 24) return false;

                    // Zero elapsed time means the reference instant itself, and the line is kept
                    // without comparing times of day.
                    if (expirationDiff.TotalSeconds == 0) return true;

                    var expFromProdDayTime = TimeSpan.FromMinutes(il.ExpireAtDayTimeMinute);
                    var actualExpDayTime = currentTime.TimeOfDay;

                    var fromProdDayTimeToRefTime = referenceTime.Value.TimeOfDay;

                    // Forward distance from the reference time of day to the expiry time of day,
                    // wrapping past midnight; equal times give a full 24 hours.
                    var prodExpDayDiffMinute = fromProdDayTimeToRefTime >= expFromProdDayTime ? (TimeSpan.FromHours(24) - (fromProdDayTimeToRefTime - expFromProdDayTime))
                       : expFromProdDayTime - fromProdDayTimeToRefTime;

                    // Same forward distance to the current time of day; equal times give zero.
                    var prodExeExpDiffMinute = fromProdDayTimeToRefTime > actualExpDayTime ? (TimeSpan.FromHours(24) - (fromProdDayTimeToRefTime - actualExpDayTime))
                       : actualExpDayTime - fromProdDayTimeToRefTime;

                    // The line is kept while the current time has not passed the expiry time.
                    // Example: expiry minute 360 (06:00) with reference 22:00 gives an expiry
                    // distance of 24h - 16h = 8h. At 03:00 the current distance is 5h, so the line
                    // is kept. At 07:00 it is 9h, so the line is dropped. At exactly 06:00 both
                    // are 8h, so the line is kept.
                    if (prodExpDayDiffMinute >= prodExeExpDiffMinute)
                    {
                        return true;
                    }

                    return false;
                }
            }

            // Reaching here means every enabled check passed. InitialUsedSeconds is then set equal
            // to UsedSeconds, and the host group ids are copied into a HashSet.
            return true;
        }).Select(il => new InvoiceLineTimeState
        {
            Id = il.Id,
            ProductName = il.ProductName,
            ProductTimeId = il.ProductTimeId,
            UseOrder = il.UseOrder,
            PurchaseDate = il.CreatedTime,
            ExpirationOptions = il.ExpirationOptions,
            ExpireFromOptions = il.ExpireFromOptions,
            ExpireAfterType = il.ExpireAfterType,
            ExpireAfter = il.ExpiresAfter,
            ExpireAtDayTimeMinute = il.ExpireAtDayTimeMinute,
            IsUsedOnMultipleSessions = il.IsUsedOnMultipleSessions,
            FirstUsageDate = il.FirstUsageDate,
            UsedSeconds = il.UsedSeconds,
            InitialUsedSeconds = il.UsedSeconds,
            TotalSeconds = il.TotalSeconds,
            UserId = il.UserId,
            UsePeriodEnd = il.UsePeriodEnd,
            UsePeriodStart = il.UsePeriodStart,
            UsePeriodOptions = il.UsePeriodOptions,
            UsePeriods = il.HasUsePeriod ? productTimePeriods[il.ProductTimeId] : new Dictionary<DayOfWeek, IEnumerable<InvoiceLineTimeDayTimePeriod>>(),
            DisallowedHostsGroups = new HashSet<int>(il.DisallowedHostsGroups),
        }).ToList();
    }
}
