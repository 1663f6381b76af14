/*
 * Works out a user's billing position: how many seconds of play are still left from prepaid time
 * products, fixed-time lines and money for rate billing, which bill profile applies to a user,
 * which rate of a profile covers a moment in the week, and what a span of minutes would cost.
 * UserGetTimeLevel steps forward in simulated time, drawing first from time products, then from
 * fixed-time lines, then from money, and it changes the passed invoice-line states as it goes. The
 * bill rate helpers follow one pattern: load a profile's rates with their days and times, build a
 * weekly map, then resolve a second of the week against it. Every database helper requires a
 * non-null context.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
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
using Host = Gizmo.DAL.Entities.Host;




namespace ServerService;

[Export(typeof(IGizmoService))]
[Export(typeof(IHostService))]
[Export(typeof(ILicenseManagmentService))]
[Export(typeof(IConfigurableService))]
[Export(typeof(IUserService))]
[Export(typeof(IGizmoServiceLog))]
[Export(typeof(IDBRepository))]
[Export]
[Export(typeof(IGizmoDbContextProvider))]
[Export(typeof(IGizmoDbContextProviderConcrete))]
public partial class Service:  IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, 
       IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService,
            ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
{
        /// <summary>
        /// Returns the total seconds a user can still use, counted from currentTime. It returns
        /// null when the money step cannot be turned into time, and int.MaxValue when date or
        /// arithmetic overflows. The UsedSeconds and FirstUsageDate of entries in userTimeProducts
        /// and userTimeFixed are changed in place during the simulation.
        /// </summary>
        private Double? UserGetTimeLevel(Int32 userId, Int32? hostGroupId, Dictionary<int, InvoiceLineTimeState> userTimeProducts, Dictionary<int, InvoiceLineTimeFixedState> userTimeFixed, int? billProfileId,
            Dictionary<int, BillRate> billRates, Dictionary<int, int> weeklyMap, Dictionary<int, decimal> billRateMaxMap, decimal onUsage,
            int? lastRateId, int secondsOnLastRate, BillingOption billingOption, bool isLoggedIn, Usage currentUsage, DateTime currentTime, bool isFirstUse = false)
        {
            currentTime = currentTime.WithoutMilliSeconds();

            // Running total of seconds granted across all loop passes. Each pass adds one slice
            // and then either continues or breaks.
            double secondsCount = 0;

            try
            {
                // Each pass consumes one slice: a time product, a fixed-time line or the money. It
                // then moves currentTime forward by that slice, so the next pass re-evaluates
                // validity windows at the new moment.
                while (true)
                {
                    // Busca los productos con segundos disponibles y eliminando la posibilidad de que su uso esté restringido a los host del host_group asignados
                    var availableInvoceLines = userTimeProducts.Values.Where(x => (hostGroupId == null || !x.DisallowedHostsGroups.Contains(hostGroupId.Value))
                        && x.AvailableSeconds > 0).OrderBy(x => x.UseOrder).ThenBy(x => x.PurchaseDate).Select(invoiceLine =>
                        {
                            // A StartAfter of -1 drops the line and -2 marks the lines consumed in
                            // the time-product step below. Other values are compared with and used
                            // as seconds until the line can be used.
                            var invoiceLineStart = InvoiceLineTimeWillValidateAfter(invoiceLine, currentTime, out var rangeExpiresAfter, out var useRangeExpiresAfter, out var productExpireAfter);

                            return new { InvoiceLine = invoiceLine, StartAfter = invoiceLineStart, RangeExpiresAfter = rangeExpiresAfter, UseRangeExpiresAfter = useRangeExpiresAfter, ProductExpireAfter = productExpireAfter, invoiceLine.ProductName };
                        }).Where(x => x.StartAfter != -1).ToList();

                    // Because && binds tighter than ||, time products are consumed when time
                    // billing is off, or when it is on and the user is logged in on a UsageTime
                    // session.
                    if (!billingOption.HasFlag(BillingOption.Time) || currentUsage is UsageTime && isLoggedIn)
                    {
                        if (billingOption.HasFlag(BillingOption.Time))
                        {
                            var timeUsage = currentUsage as UsageTime;

                            if (timeUsage != null)
                            {
                                // With time billing on, only the invoice line of the running time
                                // usage may be drawn from.
                                availableInvoceLines = availableInvoceLines.Where(pr => pr.InvoiceLine.Id == timeUsage.InvoiceLineId).ToList();
                            }
                        }


                        // Only lines whose StartAfter is -2 can be consumed here. The first one,
                        // with the lowest UseOrder and then the oldest purchase, is taken.
                        var productsDelayed = availableInvoceLines.Where(x => x.StartAfter == -2).ToList();
                        if (productsDelayed.Any())
                        {
                            var firstPositiveProduct = productsDelayed.First();

                            var actualProduct = firstPositiveProduct.InvoiceLine;

                            var usableSeconds = actualProduct.AvailableSeconds;

                            var rangeExpiresAfter = firstPositiveProduct.RangeExpiresAfter;
                            var useRangeExpiresAfter = firstPositiveProduct.UseRangeExpiresAfter;
                            var productExpireAfter = firstPositiveProduct.ProductExpireAfter;

                            // Min on nullable doubles skips nulls and yields null only when all
                            // three are null. For example, 3600 s remaining with a range ending in
                            // 1200 s and the other two null gives 1200 s.
                            var minSecondsList = new List<double?>() { rangeExpiresAfter, useRangeExpiresAfter, productExpireAfter };

                            var min = minSecondsList.Min();
                            if (min.HasValue)
                            {
                                usableSeconds = usableSeconds < min.Value ? usableSeconds : min.Value;
                            }

                            // A line with a lower UseOrder that becomes usable before this slice
                            // ends cuts the slice short. For example, a line with StartAfter 600
                            // turns 1200 s into 600 s, so the next pass can switch to it.
                            var delayedAvailablesProducts = availableInvoceLines
                                .Where(x => x.InvoiceLine.UseOrder < actualProduct.UseOrder && x.StartAfter < usableSeconds)
                                .OrderBy(x => x.StartAfter).ToList();

                            if (delayedAvailablesProducts.Any())
                            {
                                var delayedAvailablesProduct = delayedAvailablesProducts.First();

                                usableSeconds = delayedAvailablesProduct.StartAfter;
                            }

                            // A zero or negative slice ends the whole loop, so fixed-time lines
                            // and money are not reached in that case.
                            if (usableSeconds > 0)
                            {
                                // For a line that expires from activation, the counter starts on
                                // its first simulated use. An existing FirstUsageDate is kept.
                                if (actualProduct.ExpirationOptions.HasFlag(ProductTimeExpirationOptionType.CounterStart) && actualProduct.ExpireFromOptions.HasFlag(ExpireFromOptionType.Activation))
                                {
                                    if (actualProduct.FirstUsageDate == null)
                                    {
                                        actualProduct.FirstUsageDate = currentTime;
                                    }
                                }

                                actualProduct.UsedSeconds += usableSeconds;

                                currentTime = currentTime.AddSeconds(usableSeconds);

                                secondsCount += usableSeconds;

                                continue;
                            }

                            break;
                        }
                    }

                    // Same precedence rule as the time step: fixed-time lines are drawn when fixed
                    // billing is off, or when the logged-in user runs a UsageTimeFixed session.
                    if (!billingOption.HasFlag(BillingOption.TimeFixed) || currentUsage is UsageTimeFixed && isLoggedIn)
                    {
                        // Lines are ordered by fewest remaining seconds, so the smallest
                        // fixed-time balance is used first.
                        var availableInvoceLinesFixed = userTimeFixed.Values.Where(x => x.AvailableSeconds > 0).ToList().OrderBy(x => x.AvailableSeconds).ToList().ToList();

                        if (billingOption.HasFlag(BillingOption.TimeFixed))
                        {
                            var timeFixedUsage = currentUsage as UsageTimeFixed;

                            if (timeFixedUsage != null)
                            {
                                availableInvoceLinesFixed = availableInvoceLinesFixed.Where(pr => pr.Id == timeFixedUsage.InvoiceLineId).ToList();
                            }
                        }

                        if (availableInvoceLinesFixed.Any())
                        {
                            var availableInvoceLine = availableInvoceLinesFixed.First();
                            var usableSeconds = availableInvoceLine.AvailableSeconds;

                            // Without time billing, a time product that becomes usable before this
                            // fixed slice ends shortens the slice, so the next pass can move to
                            // that product.
                            if (!billingOption.HasFlag(BillingOption.Time))
                            {
                                var delayedAvailablesProducts = availableInvoceLines
                                    .Where(x => x.StartAfter < usableSeconds)
                                    .OrderBy(x => x.StartAfter).ToList();

                                if (delayedAvailablesProducts.Any())
                                {
                                    var delayedAvailablesProduct = delayedAvailablesProducts.First();

                                    usableSeconds = delayedAvailablesProduct.StartAfter;
                                }
                            }

                            availableInvoceLine.UsedSeconds += usableSeconds;

                            currentTime = currentTime.AddSeconds(usableSeconds);

                            secondsCount += usableSeconds;

                            continue;
                        }
                    }





                    // Zero money still reaches the rate lookup below. Only a negative balance or
                    // missing rates stop the loop before it.
                    if (billingOption.HasFlag(BillingOption.None))
                    {
                        onUsage = 0;
                    }

                    // Tiempo tarifado del host
                    if (onUsage < 0 || billRates == null)
                    {
                        break;
                    }

                    // Rates are resolved by the second of the week at the simulated time, not by
                    // the real clock.
                    var weeklySec = (int)currentTime.WeeklySecond();

                    // Without time billing, money is first spent only up to the moment the nearest
                    // time product becomes usable. For example, a product starting in 900 s is
                    // reached if 900 s at the current rates costs no more than onUsage.
                    if (!billingOption.HasFlag(BillingOption.Time) && availableInvoceLines.Any())
                    {
                        var nextProductToConsume = availableInvoceLines.OrderBy(x => x.StartAfter).First();

                        var nextProductTime = (int)nextProductToConsume.StartAfter;

                        var moneyForTimeSpent = BillRateGetMoneyForTime2(billRates, weeklyMap, nextProductTime, weeklySec, lastRateId, secondsOnLastRate, out var rateId, out var consumedTime, isFirstUse);

                        if (moneyForTimeSpent != null && moneyForTimeSpent <= onUsage)
                        {
                            onUsage -= moneyForTimeSpent.GetValueOrDefault();

                            secondsCount += nextProductTime;

                            currentTime = currentTime.AddSeconds(nextProductTime);

                            // Seconds on the last rate add up while the rate stays the same and
                            // restart when it changes. This carries rate-step progress into the
                            // next pass.
                            if (rateId != lastRateId)
                            {
                                lastRateId = rateId;
                                secondsOnLastRate = consumedTime;
                            }
                            else
                            {
                                secondsOnLastRate += consumedTime;
                            }

                            // Only the first priced slice is treated as a first use.
                            isFirstUse = false;

                            continue;
                        }
                    }

                    // The remaining money is turned into seconds in one call, and that call ends
                    // the loop.
                    var billRateSeconds = BillRateGetTimeForMoney(
                       billRates, weeklyMap, billRateMaxMap, onUsage, weeklySec, lastRateId, secondsOnLastRate, isFirstUse
                   );

                    if (billRateSeconds.HasValue)
                    {
                        secondsCount += billRateSeconds.Value;

                        // Subtracting the balance from itself leaves zero, which marks all money
                        // as spent.
                        onUsage -= onUsage;

                        currentTime = currentTime.AddSeconds(billRateSeconds.Value);
                    }
                    else
                    {
                        // A null here means the money could not be turned into a duration, and it
                        // replaces any seconds already counted.
                        return null;
                    }

                    break;
                }
            }
            catch (ArgumentOutOfRangeException)
            {
                // AddSeconds throws ArgumentOutOfRangeException when the simulated time passes
                // DateTime.MaxValue, and the result is then reported as int.MaxValue seconds.
                return int.MaxValue;
            }
            catch (OverflowException)
            {
                return int.MaxValue;
            }

            return secondsCount;
        }

        /// <summary>
        /// Resolves the profile's rate at the current InternalDate time by splitting that time into
        /// a day of week and a second of day.
        /// </summary>
        private int BillRateIdGetForTime(int billProfileId, Gizmo.DAL.Contexts.DefaultDbContext cx)
        {
            ThrowIfContextIsNull(cx);

            var now = InternalDate.Now;
            var day = now.DayOfWeek;
            var daySecond = now.TimeOfDay.TotalSeconds;

            return BillRateIdGetForTime(billProfileId, day, daySecond, cx);
        }

        private int BillRateIdGetForTime(int billProfileId, DayOfWeek dayOfWeek, double daySecond, Gizmo.DAL.Contexts.DefaultDbContext cx)
        {
            ThrowIfContextIsNull(cx);
            // Folds the day and the second of day into one second-of-week value, which
            // BillRateGetWeeklyGet resolves against the weekly map.
            var weeklySecond = (int)CoreLib.DateTimeExtensions.WeeklySecond(dayOfWeek, daySecond);

            return BillRateIdGetForTime(billProfileId, weeklySecond, cx);
        }

        /// <summary>
        /// Loads every rate of the profile with its days and times, because the weekly map is built
        /// from those schedules. Returns the value of BillRateGetWeeklyGet.
        /// </summary>
        private int BillRateIdGetForTime(int billProfileId, int weeklySecond, Gizmo.DAL.Contexts.DefaultDbContext cx)
        {
            ThrowIfContextIsNull(cx);

            var billProfile = cx.DemandFind<BillProfile>(billProfileId);

            var billRates = cx.BillRates
                .Include(x => x.Days).ThenInclude(day => day.Times)
                .Where(x => x.BillProfileId == billProfileId).ToList();

            var weeklyMap = BillRateWeeklyMap(billRates);

            return BillRateGetWeeklyGet(weeklyMap, weeklySecond, out var rateId);
        }
        
        /// <summary>
        /// A guest with a reserved host gets the enabled bill profile set for that host's group and
        /// the guest's user group. Anyone else, or a guest with no such match, falls back to the
        /// user group's bill profile, which may be null.
        /// </summary>
        private int? BillProfileIdGetForUser(int userId, DefaultDbContext cx)
        {
            ThrowIfContextIsNull(cx);

            var USER = cx.DemandFind<UserMember>(userId);

            if (USER is UserGuest)
            {
                var HOST_ID = ((UserGuest)USER).ReservedHostId;

                if (HOST_ID.HasValue)
                {
                    // SingleOrDefault gives null when the host id has no row and throws if more
                    // than one row matches.
                    int? HOST_GROUP_ID = cx.Hosts.Where(HOST => HOST.Id == HOST_ID).Select(HOST => HOST.HostGroupId).SingleOrDefault();

                    if (HOST_GROUP_ID.HasValue)
                    {
                        // The three filters must match at most one mapping, otherwise
                        // SingleOrDefault throws.
                        int? USER_GROUP_BILL_PROFILE_ID = cx.HostGroupBillProfile.Where(PROFILE => PROFILE.HostGroupId == HOST_GROUP_ID.Value)
                            .Where(PROFILE => PROFILE.UserGroupId == USER.UserGroupId)
                            .Where(PROFILE => PROFILE.IsEnabled)
                            .Select(PROFILE => PROFILE.BillProfileId).SingleOrDefault();

                        if (USER_GROUP_BILL_PROFILE_ID.HasValue)
                        {
                            return USER_GROUP_BILL_PROFILE_ID;
                        }
                    }
                }
            }

            int? BILL_PROFILE_ID = cx.UserGroups.Where(x => x.Id == USER.UserGroupId).Select(x => x.BillProfileId).SingleOrDefault();

            return BILL_PROFILE_ID;
        }

        /// <summary>
        /// Prices a session of the given minutes starting at startTime with the user's bill
        /// profile, and returns null when the user has no profile. For example, 90 minutes is
        /// priced as 5400 seconds from startTime's second of the week.
        /// </summary>
        private decimal? BillProfileGetMoneyForUser(int userId, int minutes, DateTime startTime, DefaultDbContext cx, bool isFirstUse = false)
        {
            ThrowIfContextIsNull(cx);

            var user = cx.DemandFind<UserMember>(userId);
            var billProfileId = BillProfileIdGetForUser(userId, cx);

            if (!billProfileId.HasValue)
            {
                return null;
            }

            // Rates are read without tracking, together with their steps and day and time
            // schedules, and keyed by id for the pricing call.
            var billRateDictionary = cx.BillRates.AsNoTracking().Include(x => x.BillRateSteps)
                .Include(rate => rate.Days).ThenInclude(time => time.Times)
                .Where(x => x.BillProfileId == billProfileId).ToDictionary(x => x.Id, y => y);

            var billRates = billRateDictionary.Values;
            var weeklyMap = BillRateWeeklyMap(billRates);
            var weeklySec = (int)CoreLib.DateTimeExtensions.WeeklySecond(startTime);

            // Pricing starts with no previous rate and zero seconds on it, so step progress begins
            // fresh.
            return BillRateGetMoneyForTime(billRateDictionary, weeklyMap, minutes * 60, weeklySec, null, 0, isFirstUse);
        }
}
