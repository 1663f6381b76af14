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
        internal async Task<IEnumerable<InvoiceLineTimeState>> GetUserUnusedInvoiceLineTimesAndTotalSecondsAsync(int? userId, int? hostGroupId, DateTime currentTime, Gizmo.DAL.Contexts.DefaultDbContext dbContext, CancellationToken cancellationToken = default)
        {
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
                    FirstUsageDate = il.Usages.Select(x => (DateTime?)x.CreatedTime).FirstOrDefault(),
                    IsUsedOnMultipleSessions = il.Usages.Any(usage => !usage.UsageSession.IsActive),
                    HasUsePeriod = il.Product.UsePeriod != null,
                    UsePeriodStart = il.Product.UsePeriod != null ? il.Product.UsePeriod.StartDate : null,
                    UsePeriodEnd = il.Product.UsePeriod != null ? il.Product.UsePeriod.EndDate : null,
                    UsePeriodOptions = il.Product.UsePeriod != null ? il.Product.UsePeriod.Options : default(PeriodOptionType),
                    DisallowedHostsGroups = il.Product.DisallowedHostsGroup.Where(x => x.IsDisallowed).Select(x => x.HostGroupId)
                });

            if (hostGroupId != null)
            {
                // Keeps only purchases whose product does not disallow this host group; a null
                // group skips this filter and keeps every purchase.
                filteredInvoiceLines = filteredInvoiceLines.Where(product => !product.DisallowedHostsGroups.Contains(hostGroupId.Value));
            }

            // Voided, depleted and deleted lines are filtered in the query, so they are never
            // loaded.
            var time = await filteredInvoiceLines
                .Where(il => !il.IsVoided && !il.IsDepleted && !il.IsDeleted)
                .ToListAsync(cancellationToken);

            // Period states are built once per product time and shared by every purchase of that
            // product; purchases without a use period get no entry and receive null below.
            var productTimePeriods = time
                .Where(x => x.HasUsePeriod)
                .GroupBy(x => x.ProductTimeId)
                .ToDictionary(x => x.Key, x => UserUsageTimeLevelService.GetProductTimePeriodStates(x));

            IEnumerable<InvoiceLineTimeState> states = time
                .Select(x =>
                    UserUsageTimeLevelService.GetInvoiceLineTimeState(user: null,
                    timePeriod: productTimePeriods.GetValueOrDefault(x.ProductTimeId),
                    currentTime: currentTime,
                    x: x));

            // Materializing here runs the state calculation once, instead of on every enumeration
            // by callers.
            var unused = states.ToList();
            return unused;
        }
    }
}
