/*
 * Loads a user's unvoided, undepleted and undeleted time invoice lines and turns each into an
 * InvoiceLineTimeState. One database query projects each line together with its product's
 * expiration and use-period settings, its usage totals and its disallowed host groups. The rows
 * are materialized, and the day-time windows are built once for each product time id that has a
 * use period. Each row is then passed as a dynamic to GetInvoiceLineTimeState along with its
 * windows.
 */
using Microsoft.Extensions.DependencyInjection;
using SharedLib;
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gizmo.Server.Models;

namespace Gizmo.Server.Services
{
    [Register(ServiceLifetimeScope.Singleton)]
    public sealed partial class UserUsageTimeLevelService
    {
        /// <summary>
        /// A null hostGroupId skips the host group filter. The caller supplies the context, so the
        /// query runs on it.
        /// </summary>
        internal async Task<IEnumerable<InvoiceLineTimeState>> GetUserUnusedInvoiceLineTimesAndTotalSecondsAsync(int? userId, int? hostGroupId, DateTime currentTime, Gizmo.DAL.Contexts.DefaultDbContext dbContext, CancellationToken cancellationToken = default)
        {
            // Nothing runs yet; this only composes the query. TotalSeconds is minutes times
            // quantity times 60, so 30 minutes times 2 gives 3600. UsedSeconds falls back to 0
            // when there are no usages, and FirstUsageDate is then null. IsUsedOnMultipleSessions
            // is true once any usage belongs to an inactive session.
            var filteredInvoiceLines = dbContext.InvoiceLineTime
                .Where(x => x.UserId == userId)
                .Select(il => new
                {
                    il.Id,
                    il.IsDeleted,
                    il.IsDepleted,
                    il.IsVoided,
                    il.UserId,
                    il.CreatedTime,
                    il.ProductTimeId,
                    il.Product.ExpirationOptions,
                    il.Product.ExpireFromOptions,
                    il.Product.ExpireAfterType,
                    il.Product.ExpiresAfter,
                    il.Product.ExpireAtDayTimeMinute,
                    il.Product.UseOrder,
                    il.ProductName,
                    TotalSeconds = il.Product.Minutes * (double)il.Quantity * 60.0,
                    UsedSeconds = il.Usages.Any() ? il.Usages.Sum(x => x.Seconds) : 0.0,
                    FirstUsageDate = il.Usages.OrderBy(x => x.CreatedTime).Select(x => (DateTime?)x.CreatedTime).FirstOrDefault(),
                    IsUsedOnMultipleSessions = il.Usages.Any(usage => !usage.UsageSession.IsActive),
                    HasUsePeriod = il.Product.UsePeriod != null,
                    UsePeriodStart = il.Product.UsePeriod != null ? (DateTime?)il.Product.UsePeriod.StartDate : null,
                    UsePeriodEnd = il.Product.UsePeriod != null ? (DateTime?)il.Product.UsePeriod.EndDate : null,
                    UsePeriodOptions = il.Product.UsePeriod != null ? il.Product.UsePeriod.Options : default(PeriodOptionType),
                    DisallowedHostsGroups = il.Product.DisallowedHostsGroup.Where(x => x.IsDisallowed).Select(x => x.HostGroupId),
                    UsePeriodDays = il.Product.UsePeriod.Days.SelectMany(day => day.Times, (day, time) => new { day.Day, time.StartSecond, time.EndSecond })
                });

            if (hostGroupId != null)
            {
                // This is added to the query, so the database drops any line whose product marks
                // this host group as disallowed.
                filteredInvoiceLines = filteredInvoiceLines.Where(product => !product.DisallowedHostsGroups.Contains(hostGroupId.Value));
            }

            // Runs the query and keeps only lines that are not voided, depleted or deleted.
            var time = await filteredInvoiceLines
                .Where(il => !il.IsVoided && !il.IsDepleted && !il.IsDeleted)
                .ToListAsync(cancellationToken);

            // Only lines with a use period get a key. For the others, GetValueOrDefault returns
            // null below, and GetInvoiceLineTimeState replaces that null with an empty dictionary.
            var productTimePeriods = time
                .Where(x => x.HasUsePeriod)
                .GroupBy(x => x.ProductTimeId)
                .ToDictionary(x => x.Key, x => UserUsageTimeLevelService.GetProductTimePeriodStates(x));

            // With user passed as null, each state takes its UserId from the loaded row. The
            // projection is lazy until the ToList below.
            IEnumerable<InvoiceLineTimeState> states = time
                .Select(x =>
                    UserUsageTimeLevelService.GetInvoiceLineTimeState(user: null,
                    timePeriod: productTimePeriods.GetValueOrDefault(x.ProductTimeId),
                    currentTime: currentTime,
                    x: x));

            var unused = states.ToList();
            return unused;
        }

        /// <summary>
        /// Day-time windows of the use period that the lines of one product time share, by weekday; a weekday without windows has no entry.
        /// </summary>
        private static Dictionary<DayOfWeek, IEnumerable<InvoiceLineTimeDayTimePeriod>> GetProductTimePeriodStates(IEnumerable<dynamic> productTimeLines)
        {
            // GroupBy never yields an empty group, so First is safe. Only the first line's days
            // are read, and the other lines in the group are not consulted.
            IEnumerable<dynamic> periodDays = productTimeLines.First().UsePeriodDays;
            // Windows are grouped by their weekday. For example, Monday rows 0–3600 and 7200–10800
            // become one Monday entry holding two periods.
            return periodDays
                .GroupBy(time => (DayOfWeek)time.Day)
                .ToDictionary(day => day.Key, day => (IEnumerable<InvoiceLineTimeDayTimePeriod>)day
                    .Select(time => new InvoiceLineTimeDayTimePeriod((int)time.StartSecond, (int)time.EndSecond))
                    .ToList());
        }

        /// <summary>
        /// State of one time product line as loaded by <see cref="GetUserUnusedInvoiceLineTimesAndTotalSecondsAsync"/>.
        /// </summary>
        private static InvoiceLineTimeState GetInvoiceLineTimeState(Gizmo.DAL.Entities.UserMember user,
            Dictionary<DayOfWeek, IEnumerable<InvoiceLineTimeDayTimePeriod>> timePeriod,
            DateTime currentTime,
            dynamic x)
        {
            // The typed local lets ToHashSet bind, because extension methods are not resolved on a
            // dynamic receiver.
            IEnumerable<int> disallowedHostsGroups = x.DisallowedHostsGroups;
            // UsedSeconds and InitialUsedSeconds both start from the same loaded usage sum.
            return new InvoiceLineTimeState
            {
                Id = x.Id,
                UserId = user?.Id ?? (int)x.UserId,
                ProductTimeId = x.ProductTimeId,
                ProductName = x.ProductName,
                TotalSeconds = x.TotalSeconds,
                UsedSeconds = x.UsedSeconds,
                InitialUsedSeconds = x.UsedSeconds,
                PurchaseDate = x.CreatedTime,
                FirstUsageDate = x.FirstUsageDate,
                IsUsedOnMultipleSessions = x.IsUsedOnMultipleSessions,
                UseOrder = x.UseOrder,
                ExpirationOptions = x.ExpirationOptions,
                ExpireFromOptions = x.ExpireFromOptions,
                ExpireAfterType = x.ExpireAfterType,
                ExpireAfter = x.ExpiresAfter,
                ExpireAtDayTimeMinute = x.ExpireAtDayTimeMinute,
                UsePeriodOptions = x.UsePeriodOptions,
                UsePeriodStart = x.UsePeriodStart,
                UsePeriodEnd = x.UsePeriodEnd,
                UsePeriods = timePeriod ?? new Dictionary<DayOfWeek, IEnumerable<InvoiceLineTimeDayTimePeriod>>(),
                DisallowedHostsGroups = disallowedHostsGroups.ToHashSet()
            };
        }
    }
}
