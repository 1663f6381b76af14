/*
 * Builds the list of a user's purchased time from invoice lines, as the rows returned by
 * UserProductTimeGet. Lines from InvoiceLineTime become prepaid entries, and their product's
 * expiry rules decide IsExpired and ExpiryDate in memory. Lines from InvoiceLineTimeFixed become
 * postpaid entries with no expiry data. The method needs a DefaultDbContext from the caller, and
 * the result lists prepaid entries first, then postpaid.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using SharedLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Linq.Expressions;

namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository
    {

        /// <summary>
        /// Returns a new list on each call; an empty list when the user has no time invoice lines.
        /// </summary>
        private IEnumerable<UserProductTime> UserProductTimeGet(int userId, DefaultDbContext cx)
        {
            ThrowIfContextIsNull(cx);

            var user = cx.DemandFind<UserMember>(userId);

            // The projection runs in the database. TotalSeconds is product minutes times quantity
            // times BILL_CYCLE_SECONDS, so 60 minutes bought twice gives 120 * BILL_CYCLE_SECONDS.
            // UsedSeconds is 0 when there are no usages. IsUsedOnMultipleSessions is true once any
            // usage belongs to a session that is no longer active. The use period fields are null
            // or None when the product has no use period.
            var dbp1 = cx.InvoiceLineTime
                .Where(x => x.UserId == userId).AsNoTracking()
                    .Select(il => new
                    {
                        Id = il.Id,
                        il.IsDeleted,
                        il.IsDepleted,
                        il.IsVoided,
                        il.CreatedTime,
                        il.Product.ExpirationOptions,
                        il.Product.ExpireFromOptions,
                        il.Product.ExpireAtDayTimeMinute,
                        il.Product.ExpireAfterType,
                        il.Product.ExpiresAfter,
                        il.ProductName,
                        IsPaid = il.Invoice.Status == InvoiceStatus.Closed,
                        il.InvoiceId,
                        TotalSeconds = il.Product.Minutes * (double)il.Quantity * BILL_CYCLE_SECONDS,
                        UsedSeconds = il.Usages.Count > 0 ? il.Usages.Sum(x => x.Seconds) : 0,
                        FirstUsageDate = il.Usages.OrderBy(x => x.CreatedTime).Select(x => (DateTime?)x.CreatedTime).FirstOrDefault(),
                        IsUsedOnMultipleSessions = il.Usages.Any(usage => !usage.UsageSession.IsActive),
                        UsePeriodStart = il.Product.UsePeriod != null ? il.Product.UsePeriod.StartDate : (DateTime?)null,
                        UsePeriodEnd = il.Product.UsePeriod != null ? il.Product.UsePeriod.EndDate : (DateTime?)null,
                        UsePeriodOptions = il.Product.UsePeriod != null ? il.Product.UsePeriod.Options : PeriodOptionType.None
                    });



            // Read once, so every line is judged against the same instant, even though the Select
            // below only runs when the result is filled.
            var currentTime = InternalDate.Now;
            // ToList runs the query, and the expiry rules are then applied in memory to each row.
            var UserProducts1 = dbp1.ToList().Select(il =>
            {
                var UserProductTime = new UserProductTime
                {
                    Type = UserProductTimeType.Prepaid,

                    InvoiceLineId = il.Id,
                    InvoiceId = il.InvoiceId,
                    ProductName = il.ProductName,
                    IsPaid = il.IsPaid,
                    IsDeleted = il.IsDeleted,
                    IsDepleted = il.IsDepleted,
                    IsVoided = il.IsVoided,
                    PurchaseDate = il.CreatedTime,
                    TotalSeconds = il.TotalSeconds,
                    UsedSeconds = il.UsedSeconds
                };

                // Holds the earliest date found by any rule; stays null when no rule yields a
                // date.
                DateTime? ExpiryDate = default;

                // When UsePeriodEnd is null, the comparison is false and the line is not marked
                // expired by this rule.
                if (il.UsePeriodOptions.HasFlag(PeriodOptionType.EndDate))
                {
                    ExpiryDate = il.UsePeriodEnd;

                    if (currentTime >= ExpiryDate) UserProductTime.IsExpired = true;
                }

                // Logout expiry gives no date. It only marks the line expired once time was used
                // in a session that has since ended.
                if (il.ExpirationOptions.HasFlag(ProductTimeExpirationOptionType.Logout))
                {
                    UserProductTime.ExpiresAtLogout = true;

                    if (il.IsUsedOnMultipleSessions) UserProductTime.IsExpired = true;
                }

                if (il.ExpirationOptions.HasFlag(ProductTimeExpirationOptionType.ExpiresAfter))
                {
                    // The span is counted from the purchase or from the first usage, and the
                    // earlier of this date and any use period end is kept.
                    var expireSpan = GetExpirationSpan(il.ExpireAfterType, il.ExpiresAfter);

                    switch (il.ExpireFromOptions)
                    {
                        case ExpireFromOptionType.Purchase:

                            var expiryDate = il.CreatedTime.Add(expireSpan);

                            if (ExpiryDate == null || expiryDate < ExpiryDate) ExpiryDate = expiryDate;

                            break;

                        case ExpireFromOptionType.UsageStart:

                            // Time not yet used gives no date from this rule.
                            if (il.FirstUsageDate != null)
                            {
                                var expiryDate1 = il.FirstUsageDate.Value.Add(expireSpan);

                                if (ExpiryDate == null || expiryDate1 < ExpiryDate) ExpiryDate = expiryDate1;
                            }
                            break;
                    }

                    // A null ExpiryDate compares as false, so this does not mark the line expired.
                    // When the date came from the use period, this check tests it again.
                    if (currentTime >= ExpiryDate) UserProductTime.IsExpired = true;
                }

                if (il.ExpirationOptions.HasFlag(ProductTimeExpirationOptionType.ExpiresAt))
                {
                    // Any option other than Purchase counts from the first usage, which is null
                    // when the time is unused.
                    var expireFrom = il.ExpireFromOptions == ExpireFromOptionType.Purchase ? il.CreatedTime : il.FirstUsageDate;

                    if (expireFrom != null)
                    {
                        // A full day since the start has always passed a daily cut-off.
                        if ((currentTime - expireFrom.Value).TotalHours >= 24)
                        {
                            UserProductTime.IsExpired = true;
                        }
                        else
                        {
                            var expiryMinutes = TimeSpan.FromMinutes(il.ExpireAtDayTimeMinute);

                            var currentHour = currentTime.TimeOfDay;

                            var expireHour = expireFrom.Value.TimeOfDay;

                            TimeSpan ExpireTimeMinutesBefore;

                            TimeSpan ExpireTimeHoursBefore;

                            // Time from the start to the next cut-off, crossing midnight if
                            // needed. Example: a 22:00 start with a 06:00 cut-off gives 24h - 16h
                            // = 8h. A start exactly at the cut-off gives 24h.
                            if (expireHour >= expiryMinutes)
                            {
                                ExpireTimeMinutesBefore = TimeSpan.FromHours(24) - (expireHour - expiryMinutes);
                            }
                            else
                            {
                                ExpireTimeMinutesBefore = expiryMinutes - expireHour;
                            }

                            // Time of day passed since the start, crossing midnight. With the
                            // 22:00 start and now at 03:00, this is 24h - 19h = 5h.
                            if (expireHour >= currentHour)
                            {
                                ExpireTimeHoursBefore = TimeSpan.FromHours(24) - (expireHour - currentHour);
                            }
                            else
                            {
                                ExpireTimeHoursBefore = currentHour - expireHour;
                            }

                            // Expired once the time passed reaches the distance to the cut-off: at
                            // 03:00, 5h < 8h, so not expired; at 07:00, 9h >= 8h, so expired.
                            if (ExpireTimeMinutesBefore <= ExpireTimeHoursBefore)
                                UserProductTime.IsExpired = true;

                            // The reported date is built from the start date. One day is added
                            // when the start time of day is at or after the cut-off. Example: the
                            // 22:00 start above gives 06:00 on the day after the start.
                            var appendDays = expireHour >= expiryMinutes ? 1 : 0;

                            // Midnight of the start date, to which the cut-off minutes are then
                            // added.
                            var expiryDate1 = new DateTime(expireFrom.Value.Year, expireFrom.Value.Month, expireFrom.Value.Day, 0, 0, 0);

                            expiryDate1 = expiryDate1.Add(expiryMinutes).AddDays(appendDays);

                            // The earliest date across all rules is the one reported.
                            if (ExpiryDate == null || expiryDate1 < ExpiryDate) ExpiryDate = expiryDate1;
                        }
                    }
                }


                UserProductTime.ExpiryDate = ExpiryDate;

                return UserProductTime;
            });

            // Fixed lines count quantity times BILL_CYCLE_SECONDS with no product minutes. They
            // carry no expiry rules, so IsExpired and ExpiryDate keep their defaults.
            var dbp2 = cx.InvoiceLineTimeFixed.Where(x => x.UserId == userId)
                    .Select(il => new
                    {
                        il.Id,
                        il.InvoiceId,
                        IsPaid = il.Invoice.Status == InvoiceStatus.Closed,
                        il.ProductName,
                        il.IsDepleted,
                        il.IsDeleted,
                        il.IsVoided,
                        il.CreatedTime,
                        TotalSeconds = (double)il.Quantity * BILL_CYCLE_SECONDS,
                        UsedSeconds = il.Usages.Count > 0 ? il.Usages.Sum(x => x.Seconds) : 0
                    })
                    .Select(il => new UserProductTime
                    {
                        InvoiceLineId = il.Id,
                        InvoiceId = il.InvoiceId,
                        ProductName = il.ProductName,
                        IsPaid = il.IsPaid,
                        IsDepleted = il.IsDepleted,
                        IsDeleted = il.IsDeleted,
                        IsVoided = il.IsVoided,
                        PurchaseDate = il.CreatedTime,
                        TotalSeconds = il.TotalSeconds,
                        UsedSeconds = il.UsedSeconds,
                        Type = UserProductTimeType.Postpaid
                    });

            var UserProducts2 = dbp2.ToList();

            var result = new List<UserProductTime>();

            // Enumerating UserProducts1 here is what runs the prepaid expiry rules. Prepaid
            // entries come first, then postpaid.
            result.AddRange(UserProducts1);
            result.AddRange(UserProducts2);

            return result;
        }
    }
}
