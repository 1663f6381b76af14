/*
 * Builds the list of time products a user owns by reading two kinds of invoice lines and turning
 * each into a UserProductTimeExtended. Product time lines are projected in one query. Their expiry
 * is then worked out in memory against a single captured current time, combining the use-period
 * end, logout, after-span and time-of-day rules and keeping the earliest candidate date.
 * Fixed-time lines are projected straight into results with no expiry evaluation and appended
 * after the product lines. The context null check and the user lookup by id run before any invoice
 * query.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Linq.Expressions;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using SharedLib;

namespace ServerService
{
    public partial class Service
    {
        /// <summary>
        /// Lines are filtered only by user id, so deleted, depleted, voided and unpaid lines are
        /// all returned with their flags set for the caller to judge.
        /// </summary>
        IEnumerable<UserProductTime> UserProductTimeExtendedGet(int userId, DefaultDbContext cx)
        {
            ThrowIfContextIsNull(cx);

            cx.DemandFind<UserMember>(userId);

            //returns all invoice timelines independently of remaining seconds instead UserProductTime should handle it
            var query = cx.InvoiceLineTime.AsNoTracking().Where(x=>x.UserId == userId).Select(il => new
            {
                il.Id,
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
                il.Product.Description,
                IsPaid = il.Invoice.Status == Invoice.Status_Active,
                il.InvoiceId,
                TotalSeconds = il.Product.Minutes * (double)il.Quantity * BILL_CYCLE_SECONDS,
                //never should get null ?
                UsedSeconds = il.Usages.Count > 0? il.Usages.Sum(x => x.Seconds): 0d,
                FirstUsageDate = il.Usages.OrderBy(x => x.CreatedTime).Select(x => (DateTime?)x.CreatedTime).FirstOrDefault(), //find first usage date
                IsUsedOnMultipleSessions = il.Usages.Any(usage => !usage.UsageSession.IsActive),

                UsePeriodStart = il.Product.UsePeriod != null ? (DateTime?)il.Product.UsePeriod.StartDate : null,
                UsePeriodEnd   = il.Product.UsePeriod != null ? (DateTime?)il.Product.UsePeriod.EndDate   : null,
                UsePeriodOptions = il.Product.UsePeriod != null ? il.Product.UsePeriod.Options  : PeriodOptionType.None
            });

            // Captured once so every line is compared with the same instant rather than a clock
            // that moves during the loop.
            DateTime currentTime = InternalDate.Now;
            // ToList runs the SQL first, so GetExpirationSpan and the flag checks below work on
            // the materialized rows.
            List<UserProductTimeExtended> result = query.ToList().Select(il =>
            {
                var userProduct = new UserProductTimeExtended
                {
                    Type = UserProductTimeType.Product,     
                    InvoiceLineId = il.Id,
                    InvoiceId = il.InvoiceId,
                    ProductName = il.ProductName,
                    Description = il.Description,
                    IsPaid = il.IsPaid,

                    IsDeleted = il.IsDeleted,
                    IsDepleted = il.IsDepleted,
                    IsVoided = il.IsVoided,
                    PurchaseDate = il.CreatedTime,
                    TotalSeconds = il.TotalSeconds,
                    UsedSeconds = il.UsedSeconds,
                };

               // Holds the earliest candidate expiry; each rule below replaces it only with an
               // earlier date, so ExpiryDate ends up as the minimum of whichever end, after-span
               // and time-of-day dates apply.
               DateTime? lowerExpirationDate = null;//needed check due they can be used from the start and then receive more seconds than expected like from upgrading 

               // A product without a use period gets PeriodOptionType.None from the query, so this
               // rule is skipped for it.
               if (il.UsePeriodOptions.HasFlag(PeriodOptionType.ExpireAfterEndDate))
               {
                    lowerExpirationDate = il.UsePeriodEnd;
                    if (currentTime >= lowerExpirationDate)
                    {
                        userProduct.IsExpired = true;
                    }
               }

               // This rule sets no date; the line counts as expired once any of its usages belongs
               // to a session that is no longer active.
               if (il.ExpirationOptions.HasFlag(ProductTimeExpirationOptionType.AtLogout))
               {
                    userProduct.ExpiresAtLogout = true;
                    if (il.IsUsedOnMultipleSessions)
                    {
                        userProduct.IsExpired = true;
                    }
               }
               
               if (il.ExpirationOptions.HasFlag(ProductTimeExpirationOptionType.After))
               {
                   // Example: a purchase-based line created at 10:00 with a two-hour span gives
                   // 12:00, which becomes the candidate only if no earlier end date was set.
                   TimeSpan afterSpan = GetExpirationSpan(il.ExpireAfterType, il.ExpiresAfter);
                   switch (il.ExpireFromOptions)
                   {
                       case ExpireFromOptionType.Purchase:

                           var dateA = il.CreatedTime.Add(afterSpan);
                           if (lowerExpirationDate == null || dateA < lowerExpirationDate)
                               lowerExpirationDate = dateA;

                           break;
                       case ExpireFromOptionType.FirstTimeUse:
                           // A line never used has no first usage date, so no after-span date is
                           // added and only an end date, if any, can expire it.
                           if (il.FirstUsageDate is { } firstUsageDate)
                           {
                               var dateB = firstUsageDate.Add(afterSpan); ;
                               if (lowerExpirationDate == null || dateB < lowerExpirationDate)
                                   lowerExpirationDate = dateB;
                           }
                           break;
                   }

                   // Comparing with a null candidate yields false in C#, so an unused first-use
                   // line with no end date is not marked expired here.
                   if (currentTime >= lowerExpirationDate)
                   {
                       userProduct.IsExpired = true;
                   }
               }

               if (il.ExpirationOptions.HasFlag(ProductTimeExpirationOptionType.AtTime))
               {
                    // Any option other than Purchase uses the first usage date, which is null for
                    // an unused line and skips the whole time-of-day rule.
                    DateTime? baseForAmount = il.ExpireFromOptions is ExpireFromOptionType.Purchase ? il.CreatedTime : il.FirstUsageDate;

                    if (baseForAmount is {} baseValue)
                    {
                        //hardcoded implementation for 24h
                        if (currentTime.Subtract(baseValue).TotalHours >= 24)
                        {
                            userProduct.IsExpired = true;
                        }
                        else
                        {
                            // ExpireAtDayTimeMinute counts minutes after midnight, for example 360
                            // gives 06:00.
                            TimeSpan targetTimeOfDay = TimeSpan.FromMinutes(il.ExpireAtDayTimeMinute);
                            TimeSpan currentTimeOfDay = currentTime.TimeOfDay;
                            TimeSpan dateTimeOfDay = baseValue.TimeOfDay;

                            // Calculate the time difference between the target time and the current time
                            TimeSpan targetToCurrentDiff = dateTimeOfDay >= targetTimeOfDay ? TimeSpan.FromHours(24) - (dateTimeOfDay - targetTimeOfDay) : targetTimeOfDay - dateTimeOfDay;
                            // Both distances run forward from the base time of day around a
                            // 24-hour clock, so if the target comes no later than the current
                            // time, the target has passed. Example with base 22:00 and target
                            // 06:00: the target distance is 8h; at 07:00 the current distance is
                            // 9h and the line expires, at 23:00 it is 1h and it does not. A
                            // current time equal to the base counts as 24h.
                            TimeSpan currentToTargetDiff = dateTimeOfDay >= currentTimeOfDay ? TimeSpan.FromHours(24) - (dateTimeOfDay - currentTimeOfDay) : currentTimeOfDay - dateTimeOfDay;

                            // Check if the current time is closer to the target time else it is expired
                            if (targetToCurrentDiff <= currentToTargetDiff) 
                                userProduct.IsExpired = true;
                            
                            //calculate expiration date
                            double dayStep = dateTimeOfDay >= targetTimeOfDay ? 1 : 0;

                            // The expiry date is built from the base date, not the current date.
                            // One day is added when the base time of day is at or after the
                            // target. For example, with base 22:00 and target 06:00, the result is
                            // 06:00 on the day after the base date.
                            var dt = new DateTime(baseValue.Year, baseValue.Month, baseValue.Day, 0, 0, 0);
                            dt = dt.Add(targetTimeOfDay);
                            dt = dt.AddDays(dayStep);

                            // As with the other rules, the time-of-day date replaces the candidate
                            // only when it is earlier.
                            if (lowerExpirationDate == null || dt < lowerExpirationDate)
                                lowerExpirationDate = dt;
                        }
                    }
               }

               // Stays null when no rule produced a date, such as a logout-only product or an
               // unused first-use product.
               userProduct.ExpiryDate = lowerExpirationDate;

               return userProduct;
            }).ToList();


            //Fixed time

            var query2 = cx.InvoiceLineTimeFixed.Where(x => x.UserId == userId).Select(il => new
            {
                il.Id,
                il.IsDeleted,
                il.IsDepleted,
                il.IsVoided,
                il.CreatedTime,

                il.ProductName,
                IsPaid = il.Invoice.Status == Invoice.Status_Active,
                il.InvoiceId,
                TotalSeconds = (double)il.Quantity * BILL_CYCLE_SECONDS,
                //never should get null ?
                UsedSeconds = il.Usages.Count > 0 ? il.Usages.Sum(x => x.Seconds) : 0d,
            });

            // Fixed-time lines are projected inside the database query. They get no ExpiryDate or
            // IsExpired value, and their TotalSeconds is quantity times BILL_CYCLE_SECONDS with no
            // product minutes factor.
            var dg = query2.Select(il => new UserProductTimeExtended
            {
                InvoiceLineId = il.Id,
                InvoiceId = il.InvoiceId,
                ProductName = il.ProductName,
                IsPaid = il.IsPaid,

                IsDeleted = il.IsDeleted,
                IsDepleted = il.IsDepleted,
                IsVoided = il.IsVoided,
                PurchaseDate = il.CreatedTime,
                TotalSeconds = il.TotalSeconds,
                UsedSeconds = il.UsedSeconds,

                Type = UserProductTimeType.ProductTimeFixed
            }).ToList();


            // Fixed-time lines always follow all product lines in the returned list.
            result.AddRange(dg);

            return result;
        }
        
    }
}
