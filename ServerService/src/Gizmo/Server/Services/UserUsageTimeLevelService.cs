/*
 * Works out when a user's prepaid time products can be used and what a stretch of time costs under
 * a bill rate. The two query helpers read time-product rows through a DefaultDbContext that the
 * caller supplies. The static helpers then work only on in-memory values.
 * InvoiceLineTimeWillValidateAfter turns one product's period and expiration settings into a
 * status code plus seconds until each limit. BillRateWeeklyMap and BillRateGetWeeklyGet map a
 * week, counted in seconds, to bill rate ids, and the BillRateGetMoneyForTime overloads price a
 * number of seconds under a rate, stepped or periodic, optionally capped by a balance.
 */
using System.Runtime.CompilerServices;
using System.Text;
using Gizmo.DAL.Contexts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using Gizmo.Server.Models;
using Gizmo.Web.Api.Models;
using CoreLib;
using Gizmo.DAL;
using Gizmo.DAL.Entities;
using SharedLib;
using ExpireAfterType = SharedLib.ExpireAfterType;

namespace Gizmo.Server.Services
{
    /// <summary>
    /// Service that determines user time usage
    /// </summary>
    [Register]
    public sealed partial class UserUsageTimeLevelService
    {
        /// <summary>
        /// Database context provider handed in through the constructor; the query helpers below
        /// take the context as a parameter instead.
        /// </summary>
        private readonly IGizmoDbContextProviderConcrete _dbContextProvider;
        private readonly ILogger<UserUsageTimeLevelService> _logger;
        private const int MAX_CYCLES = 300;

        public UserUsageTimeLevelService(
            IGizmoDbContextProviderConcrete dbContextProvider,
            ILogger<UserUsageTimeLevelService> logger)
        {
            _dbContextProvider = dbContextProvider;
            _logger = logger;
        }

        /// <summary>
        /// Lists the user's non-deleted fixed-time invoice lines with their ids and expiry,
        /// projected to InvoiceLineTimeFixedState.
        /// </summary>
        private async Task<IEnumerable<InvoiceLineTimeFixedState>> TimeFixedStateGetAsync(
            int userId,
            DefaultDbContext dbContext,
            CancellationToken cancellationToken = default)
        {
            // A line qualifies if any one of three holds: its type is TimeFixed, its type is
            // BillTimeFixed, or it has a PackageTime.
            var query = dbContext.InvoiceLineTimes
                .Where(e => e.Invoice.UserId == userId)
                .Where(e => e.IsDeleted == false)
                .Where(e => (e.Type == ChargeType.TimeFixed)
                            || (e.Type == ChargeType.BillTimeFixed || e.PackageTime != null));

            // ToArray runs the query here, so the result is materialized before it is returned as
            // an enumerable.
            var prepSql = query.Select(e => new InvoiceLineTimeFixedState
                {
                    InvoiceLineTimeId = e.Id,
                    BillTimeFixedId = e.BillTimeFixedId,
                    PackageTimePurchaseId = e.PackageTimePurchaseId,
                    PeriodExpires = (DateTime) e.PeriodExpires!
                })
                .ToArray();
            return prepSql.AsEnumerable();
        }

        /// <summary>
        /// Reads time-order state with raw SQL, optionally narrowed to one user and/or one host
        /// group, and maps each row to InvoiceLineTimeState.
        /// </summary>
        private async Task<IEnumerable<InvoiceLineTimeState>> TimeProductStateGetAsync(
            int? userId,
            int? hostGroupId,
            DateTime currentTime,
            DefaultDbContext dbContext,
            CancellationToken cancellationToken = default)
        {
            // Collects one filter clause per supplied id; a null id adds no clause and so does not
            // filter on that column.
            var wherePartial = new StringBuilder();
            var whereList = new List<string>();
            if (userId is not null)
            {
                whereList.Add("[u].Id = @userId");
            }

            if (hostGroupId is not null)
            {
                whereList.Add("[hg].Id = @hostGroupId");
            }

            // With neither id, nothing is appended and every matching order is returned; with
            // both, the text becomes "HAVING [u].Id = @userId AND [hg].Id = @hostGroupId".
            if (whereList.Count > 0)
            {
                wherePartial.Append("HAVING ");
                wherePartial.Append(string.Join(" AND ", whereList));
            }

            // Starts from non-deleted BillTimeOrder rows and joins each to its invoice. Lateral
            // subqueries add the first flagged bill rate with its host data and one external
            // identification for the invoice's user. The IN filter keeps only orders whose
            // non-deleted invoice has TypeId 4, and the optional clause is appended at the end.
            var dpSql =
                $@"SELECT
                    [bto].[InvoiceLineTimeId] AS [Id],
                    [l5].Name,
                    [l5].[HostGroupId],
                    [l5].Balance,
                    [l11].ExternalIdentification
                FROM [BillTimeOrder] AS [bto]
                LEFT JOIN LATERAL (
                    SELECT TOP(1)
                        ([sum_component].sum_payments - ([d16].BillTotal + [d16].DiscountAmount)) AS [Value]
                    FROM (
                        SELECT [cop].[InvoiceId],
                            SUM([cop].[Value]) AS [sum_payments]
                        FROM [CashierOperations] AS [cop]
                        WHERE [cop].[IsDeleted] = 0
                        GROUP BY [cop].[InvoiceId]
                        ) AS [sum_component],
                        [BillTimeOrder] AS [bto1]
                    WHERE [bto1].[IsDeleted] = 0 AND [bto1].[BillTimeFixedId] IS NULL AND (([bto1].[PackageTimePurchaseId] IS NULL) OR [bto1].[PackageTimePurchaseId] = 0) AND ([bto1].[ChargeType] <> 5 OR [bto1].[ChargeType] IS NULL) AND [d16].[BillTimeId] = [bto1].[Id] AND [sum_component].[InvoiceId] = [d16].[InvoiceId]
                ) AS [l9] ON 1 = 1
                INNER JOIN [Invoices] AS [d16] ON [d16].[Id] = [bto].[InvoiceId]
                LEFT JOIN LATERAL (
                    SELECT CONCAT([brt0].Name, N' - '),
                        [hm1].[UnicId],
                        CASE
                            WHEN [brt0].[Options] % 4 / 2 = 1 THEN N'co '
                            ELSE N''
                        END,
                        CASE
                            WHEN [brt0].[PlaySessionId] IS NOT NULL THEN N'play '
                            ELSE N''
                        END,
                        CASE
                            WHEN [brt0].[IsPaused] = 1 THEN N'pause '
                            ELSE N''
                        END,
                        CASE
                            WHEN [brt0].[IsOffline] = 1 THEN N'off'
                            ELSE N'on'
                        END,
                        CASE
                            WHEN [brt0].[RemainingTime] + 0.0 < 0.0 THEN N' -'
                            ELSE N' '
                        END
                    FROM (
                        SELECT TOP(1) [brt].[Id], [brt].[Name], [brt].[DeviceId], [brt].[IsPaused], [brt].[IsOffline], [brt].[RemainingTime], [brt].[Options], [brt].[PlaySessionId], [hgt].[Id] AS [HostGroupId]
                        FROM [BillRates] AS [brt]
                        LEFT JOIN [HostGroups] AS [hgt] ON [brt].[HostGroupId] = [hgt].[Id]
                        WHERE [brt].[IsFirst] = 1
                        ) AS [brt0],
                        [Hosts] AS [h2]
                    LEFT JOIN (
                        SELECT [hm].[Id], [hm].[UnicId], [hm].[HostId], [hm].[ManagerId]
                        FROM [HostManagers] AS [hm]
                        WHERE [hm].[IsDeleted] = 0
                        ) AS [hm1] ON [h2].[Id] = [hm1].[HostId]
                    WHERE [h2].[DeviceId] = [brt0].[DeviceId]
                ) AS [l5] ON 1 = 1
                LEFT JOIN LATERAL (
                    SELECT TOP(1) [ea4].[ExternalIdentification]
                    FROM [ExternalAccounts] AS [ea4]
                    WHERE [ea4].[IsDeleted] = 0 AND [ea4].[UserId] = [d16].[UserId] AND [ea4].[ServiceId] = 4
                ) AS [l11] ON 1 = 1
                WHERE [bto].[IsDeleted] = 0 AND [bto].[InvoiceId] IN (
                    SELECT [l14].[Id]
                    FROM (
                        SELECT [i4].[Id]
                        FROM [Invoices] AS [i4]
                        WHERE [i4].[IsDeleted] = 0 AND ((
                                SELECT TOP(1) [i5].[TypeId]
                                FROM [Invoices] AS [i5]
                                WHERE [i5].[IsDeleted] = 0 AND [i5].[Id] = [i4].[Id]
                            ) = 4)
                        ) AS [l14]
                ){wherePartial}";

            // SqlQuery takes a FormattableString, so the finished SQL text is wrapped as one with
            // no format arguments.
            var prepSql = FormattableStringFactory.Create(dpSql);
            // The read runs inside a transaction that is rolled back at the end, so nothing done
            // under it is committed; await using disposes it afterwards.
            await using var tsx = await dbContext.Database.BeginTransactionAsync(cancellationToken);
            // Result columns are bound to InvoiceLineTimeState properties by name.
            var listInvoiceTimesState = await dbContext.Database
                .SqlQuery<InvoiceLineTimeState>(prepSql)
                .ToListAsync(cancellationToken);
            await tsx.RollbackAsync(cancellationToken);
            return listInvoiceTimesState;
        }

        /// <summary>
        /// Converts an amount in the given unit into a TimeSpan; for example, Hours with 5 gives
        /// 05:00:00 and Minutes with 90 gives 01:30:00.
        /// </summary>
        private static TimeSpan GetExpirationSpan(ExpireAfterType expireAfterType, int value)
        {
            switch (expireAfterType)
            {
                case ExpireAfterType.Days:
                    return new TimeSpan(value, 0, 0, 0);
                case ExpireAfterType.Hours:
                    return new TimeSpan(value, 0, 0);
                case ExpireAfterType.Minutes:
                    return new TimeSpan(0, value, 0);
            }

            // Any other unit gives a zero span, so an expiry computed from it falls on the start
            // date itself.
            return new TimeSpan();
        }

        /// <summary>
        /// Returns -1 if the product cannot be used now or later, -2 if it can be used right now,
        /// or a positive number of seconds until it becomes usable. The out values give seconds
        /// until the day-time period, the use period and the product itself end.
        /// </summary>
        private static double InvoiceLineTimeWillValidateAfter(
            InvoiceLineTimeState invoiceLineTime,
            DateTime currentTime,
            out double? dayTimePeriodExpiresAfter,
            out double? usePeriodExpiresAfter,
            out double? productExpireAfter)
        {
            // The outs stay null unless a matching limit is actually computed, which lets callers
            // tell "no limit" from "limit reached".
            dayTimePeriodExpiresAfter = null;
            usePeriodExpiresAfter = null;
            productExpireAfter = null;
            if (invoiceLineTime == null)
            {
                throw new ArgumentNullException(nameof(invoiceLineTime));
            }

            // Day-time periods are switched on but none are defined, so no moment can ever
            // qualify.
            if (invoiceLineTime.UsePeriodOptions.HasFlag(PeriodOptionType.EnableDayTimePeriod) &&
                invoiceLineTime.UsePeriods.Count == 0)
            {
                return -1;
            }

            // Defaults to "usable now"; the use-period start check below may replace it with a
            // wait in seconds.
            var _return = -2d;
            if (invoiceLineTime.UsePeriodOptions.HasFlag(PeriodOptionType.EnableUsePeriod))
            {
                if (invoiceLineTime.UsePeriodEnd.HasValue)
                {
                    var usePeriodEnd = invoiceLineTime.UsePeriodEnd.Value.WithoutMilliSeconds();
                    // Milliseconds are stripped before comparing; a use period that has already
                    // ended rules the product out.
                    if (usePeriodEnd <= currentTime)
                    {
                        return -1;
                    }

                    usePeriodExpiresAfter = usePeriodEnd.Subtract(currentTime).TotalSeconds;
                }

                // If the product expires at or before the moment its use period opens, it can
                // never be used inside that period, so -1.
                if (invoiceLineTime.ExpirationOptions.HasFlag(ProductTimeExpirationOptionType.Enable))
                {
                    if (invoiceLineTime.UsePeriodStart.HasValue)
                    {
                        var usePeriodStart = invoiceLineTime.UsePeriodStart.Value.WithoutMilliSeconds();
                        var expirationSpan =
                            GetExpirationSpan(invoiceLineTime.ExpireAfterType, invoiceLineTime.ExpireAfter);
                        if (invoiceLineTime.ExpireFromOptions.HasFlag(ExpireFromOptionType.BuyDate))
                        {
                            var date = invoiceLineTime.PurchaseDate.WithoutMilliSeconds().Add(expirationSpan);
                            if (date <= usePeriodStart)
                            {
                                return -1;
                            }
                        }
                        else if (invoiceLineTime.ExpireFromOptions.HasFlag(ExpireFromOptionType.FirstUseTypeOfProduct))
                        {
                            if (invoiceLineTime.FirstUsageDate.HasValue)
                            {
                                var date = invoiceLineTime.FirstUsageDate.Value.WithoutMilliSeconds()
                                    .Add(expirationSpan);
                                if (date <= usePeriodStart)
                                {
                                    return -1;
                                }
                            }
                        }
                    }
                }
            }

            // Unlike the HasFlag checks above, ExpireFromOptions is compared with ==, so a value
            // with several flags set matches neither branch and sets no product expiry.
            if (invoiceLineTime.ExpirationOptions.HasFlag(ProductTimeExpirationOptionType.Enable))
            {
                var expirationSpan = GetExpirationSpan(invoiceLineTime.ExpireAfterType, invoiceLineTime.ExpireAfter);
                if (invoiceLineTime.ExpireFromOptions == ExpireFromOptionType.BuyDate)
                {
                    // Bought at 10:00 with a 2-hour span: expiry is 12:00, so at 11:30
                    // productExpireAfter is 1800 seconds and at 12:00 the product is expired.
                    var date = invoiceLineTime.PurchaseDate.WithoutMilliSeconds().Add(expirationSpan);
                    if (currentTime >= date)
                    {
                        return -1;
                    }

                    productExpireAfter = date.Subtract(currentTime).TotalSeconds;
                }
                else if (invoiceLineTime.ExpireFromOptions == ExpireFromOptionType.FirstUseTypeOfProduct)
                {
                    // A product not used yet is counted from now, so it keeps its full span; a
                    // 2-hour span gives 7200 seconds.
                    var firstUsageTime = invoiceLineTime.FirstUsageDate ?? currentTime;

                    var date = firstUsageTime.WithoutMilliSeconds().Add(expirationSpan);
                    if (currentTime >= date)
                    {
                        return -1;
                    }

                    productExpireAfter = date.Subtract(currentTime).TotalSeconds;
                }
            }

            // Expires at a fixed minute of the day (ExpireAtDayTimeMinute) after the base date,
            // and never later than 24 hours after it.
            if (invoiceLineTime.ExpirationOptions.HasFlag(ProductTimeExpirationOptionType.AtDayTimeDifference))
            {
                // Any ExpireFromOptions value other than exactly BuyDate uses the first-usage
                // date; if that is null, this whole check is skipped.
                DateTime? date = invoiceLineTime.ExpireFromOptions == ExpireFromOptionType.BuyDate
                    ? invoiceLineTime.PurchaseDate
                    : invoiceLineTime.FirstUsageDate;

                if (date.HasValue)
                {
                    date = date.Value.WithoutMilliSeconds();
                    var passedTime = currentTime.Subtract(date.Value);

                    if (passedTime.TotalHours >= 24)
                    {
                        return -1;
                    }

                    // total is the time from the base time of day to the next occurrence of the
                    // limit, wrapping past midnight. calculatedLeft is the time already elapsed
                    // since the base time of day, also wrapped into one day.
                    var dateLimitOfDay = TimeSpan.FromMinutes(invoiceLineTime.ExpireAtDayTimeMinute);
                    var dateNowOfDay = currentTime.TimeOfDay;
                    var dateDayOfDay = date.Value.TimeOfDay;

                    TimeSpan total;
                    // Bought at 20:00 with limit minute 360 (06:00): total = 24h - 14h = 10h. At
                    // 23:00 calculatedLeft is 3h, so 7h (25200 seconds) remain.
                    if (dateDayOfDay >= dateLimitOfDay)
                    {
                        total = TimeSpan.FromHours(24) - (dateDayOfDay - dateLimitOfDay);
                    }
                    else
                    {
                        total = dateLimitOfDay - dateDayOfDay;
                    }

                    TimeSpan calculatedLeft;
                    if (dateDayOfDay > dateNowOfDay)
                    {
                        calculatedLeft = TimeSpan.FromHours(24) - (dateDayOfDay - dateNowOfDay);
                    }
                    else
                    {
                        calculatedLeft = dateNowOfDay - dateDayOfDay;
                    }

                    // The limit has not been passed yet, so the remaining seconds are kept if they
                    // are shorter than any expiry already found.
                    if (((total >= calculatedLeft) ? 1 : 0) != 0)
                    {
                        var totalLeft = Math.Round(total.TotalSeconds - calculatedLeft.TotalSeconds);
                        if (productExpireAfter is null || totalLeft < productExpireAfter)
                        {
                            productExpireAfter = totalLeft;
                        }

                        if (productExpireAfter is <= 0)
                        {
                            return -1;
                        }

                        // Returns "usable now" at once, so the use-period start and day-time
                        // period checks below are skipped for this kind of product.
                        return -2;
                    }

                    // More time has passed since the base time than the window allows, so the
                    // daily limit is already behind.
                    return -1;
                }
            }

            if (invoiceLineTime.UsePeriodOptions.HasFlag(PeriodOptionType.EnableUsePeriod))
            {
                if (invoiceLineTime.UsePeriodStart.HasValue)
                {
                    var usePeriodStart = invoiceLineTime.UsePeriodStart.Value.WithoutMilliSeconds();
                    // A use period that opens in the future makes the result the number of seconds
                    // to wait until it starts.
                    if (usePeriodStart > currentTime)
                    {
                        _return = usePeriodStart.Subtract(currentTime).TotalSeconds;
                    }
                }
            }

            // Day-time periods are looked up at the moment the use period opens if that is in the
            // future, otherwise at the current time.
            if (invoiceLineTime.UsePeriodOptions.HasFlag(PeriodOptionType.EnableDayTimePeriod))
            {
                if (_return > 0)
                {
                    currentTime = currentTime.AddSeconds(_return);
                }

                var weekday = currentTime.DayOfWeek;
                var daySecond = currentTime.TimeOfDay.TotalSeconds;
                InvoiceLineTimeDayTimePeriod? completePeriod = null;
                var sum = false;
                int i;
                // Scans up to seven weekdays starting from the current one, with weekday stepped
                // by Next() after each pass. It stops at the first weekday that yields a period,
                // and i keeps the number of days ahead.
                for (i = 0; i <= 6; i++)
                {
                    if (invoiceLineTime.UsePeriods.ContainsKey(weekday))
                    {
                        if (i == 0)
                        {
                            // For the current day, picks the earliest-ending period that has not
                            // ended yet; sum marks that it has already started, so the product is
                            // usable now.
                            completePeriod = invoiceLineTime.UsePeriods[weekday]
                                .OrderBy(x => x.EndSecond)
                                .Where(x => x.EndSecond > daySecond)
                                .FirstOrDefault();
                            if (completePeriod != null)
                            {
                                sum = completePeriod.StartSecond <= daySecond;
                            }
                        }
                        else
                        {
                            // For later days, takes the earliest-starting period of that day.
                            completePeriod = invoiceLineTime.UsePeriods[weekday]
                                .OrderBy(x => x.StartSecond)
                                .FirstOrDefault();
                        }

                        if (completePeriod != null)
                        {
                            break;
                        }
                    }

                    weekday = weekday.Next();
                }

                // Inside a period: report the seconds until it ends and mark the product usable
                // now.
                if (sum)
                {
                    dayTimePeriodExpiresAfter = completePeriod.EndSecond - daySecond;
                    _return = -2;
                }
                else
                {
                    // No period was found in the scan, so the earliest period of the weekday
                    // reached after it is used with a six-day offset; a weekday with no periods
                    // gives -1.
                    if (completePeriod == null)
                    {
                        i = 6;
                        completePeriod = invoiceLineTime.UsePeriods[weekday]
                            .OrderBy(x => x.StartSecond)
                            .FirstOrDefault();
                        if (completePeriod == null)
                        {
                            return -1;
                        }
                    }

                    // Builds midnight of the (possibly shifted) current date plus i days plus the
                    // period start. At Monday 10:00 with the next period Tuesday at 08:00 (i = 1,
                    // StartSecond 28800), the result is 79200 seconds.
                    var value = new DateTime(currentTime.Year, currentTime.Month, currentTime.Day);
                    value = value.AddDays(i);
                    value = value.AddSeconds(completePeriod.StartSecond);
                    _return = value.Subtract(currentTime).TotalSeconds;
                }
            }

            return _return;
        }

        /// <summary>
        /// Truncates toward zero: 150 seconds gives 2 and 59 seconds gives 0.
        /// </summary>
        private static int ToMinutes(double seconds)
        {
            return (int) TimeSpan.FromSeconds(seconds).TotalMinutes;
        }

        /// <summary>
        /// Builds a map from a second of the week (0 to 604800) to the bill rate id that starts
        /// applying there. Time not covered by a non-default rate goes to the single default rate.
        /// </summary>
        private static Dictionary<int, int> BillRateWeeklyMap(IEnumerable<BillRate> billRates)
        {
            if (billRates == null)
            {
                throw new ArgumentNullException(nameof(billRates));
            }

            var map = new Dictionary<int, int>();
            // Each time range of a non-default rate is placed on the week timeline by adding its
            // day index times 86400, then sorted by start.
            var iterated = billRates
                .Where(rate => !rate.IsDefault)
                .SelectMany(rate => rate.Days.SelectMany(day => day.Times))
                .Select(dayTime => new
                {
                    StartSecond = dayTime.StartSecond + ((int) dayTime.Day.Day * 86400),
                    EndSecond = dayTime.EndSecond + ((int) dayTime.Day.Day * 86400),
                    BillRateId = dayTime.Day.BillRateId,
                })
                .OrderBy(a => a.StartSecond)
                .ToList();
            // Single throws unless exactly one rate is marked default.
            var defaultBillRate = billRates
                .Where(x => x.IsDefault)
                .Select(x => x.Id)
                .Single();
            var expectedSeconds = 0;
            int? previousBillRateIterated = null;
            foreach (var itteratedBillTime in iterated)
            {
                var second = itteratedBillTime.StartSecond;
                var endSecond = itteratedBillTime.EndSecond;
                // A gap before this range is filled by the default rate, starting where the
                // previous range ended.
                var change = second > expectedSeconds;
                if (change)
                {
                    map.Add(expectedSeconds, defaultBillRate);
                }

                // A new key is added only after a gap or when the rate differs from the previous
                // range, so back-to-back ranges of one rate share one entry. Dictionary.Add throws
                // if a key repeats.
                if (change || previousBillRateIterated != itteratedBillTime.BillRateId)
                {
                    previousBillRateIterated = itteratedBillTime.BillRateId;
                    map.Add(second, itteratedBillTime.BillRateId);
                }

                expectedSeconds = endSecond;
            }

            // Default id 1 and one range of rate 7 at 3600-7200 on day index 0 give {0:1, 3600:7,
            // 7200:1}; the final entry covers the rest of the week.
            if (expectedSeconds < 604800)
            {
                map.Add(expectedSeconds, defaultBillRate);
            }

            return map;
        }

        /// <summary>
        /// Returns the rate id in force at weekDaySecond. secondsDuration gets the seconds until
        /// the next entry, or stays null when the map has only one entry.
        /// </summary>
        private static int BillRateGetWeeklyGet(
            Dictionary<int, int> weeklyMap,
            int weekDaySecond,
            out int? secondsDuration)
        {
            if (weeklyMap == null)
            {
                throw new ArgumentNullException(nameof(weeklyMap));
            }

            secondsDuration = null;
            // The entry with the largest key not after weekDaySecond; Last throws if every key is
            // larger.
            var map = weeklyMap
                .OrderBy(x => x.Key)
                .Where(x => x.Key <= weekDaySecond)
                .Last();
            if (weeklyMap.Count > 1)
            {
                // The next entry is the first one, in the map's enumeration order, whose key lies
                // after weekDaySecond.
                var mapMore = weeklyMap
                    .Select(m => new
                    {
                        m.Key,
                        m.Value
                    })
                    .Where(x => x.Key > weekDaySecond)
                    .FirstOrDefault();
                if (mapMore != null)
                {
                    secondsDuration = mapMore.Key - weekDaySecond;
                }
                else
                {
                    // Past the last key, the count wraps into next week up to the first entry with
                    // a different rate. With {0:1, 3600:7, 7200:1} at second 10000, key 0 is
                    // skipped as the same rate, giving 604800 + 3600 - 10000 = 598400. First
                    // throws if every entry has the same rate.
                    var mapFirstDay = weeklyMap
                        .Select(m => new
                        {
                            m.Key,
                            m.Value
                        })
                        .First(x => x.Value != map.Value);
                    secondsDuration = 604800 + mapFirstDay.Key -
                                      weekDaySecond;
                }
            }

            return map.Value;
        }

        /// <summary>
        /// Prices seconds of use under a bill rate, either through its minute steps or through
        /// fixed charge intervals; zero or negative seconds cost nothing.
        /// </summary>
        private static decimal BillRateGetMoneyForTime(BillRate billRate, int seconds, bool isFirstUse = false)
        {
            if (billRate == null)
            {
                throw new ArgumentException(nameof(billRate));
            }

            if (seconds <= 0)
            {
                return 0;
            }

            if (billRate.Options.HasFlag(BillRateOptionType.Step))
            {
                // Integer division drops partial minutes; steps are taken in ascending minute
                // order.
                var minutes = seconds / 60;
                var billRateSteps = billRate.BillRateSteps.OrderBy(x => x.Minute);
                var first = billRateSteps.First();
                // Minutes are counted from the first step's minute, inclusive; with the first step
                // at minute 0, 60 minutes become 61.
                minutes = minutes - first.Minute + 1;
                if (minutes <= 0)
                {
                    return 0;
                }

                var total = 0m;
                // Each step adds its one-off Charge unless it is a transfer. It then bills its
                // hourly Rate for the minutes up to the next step, or for what is left if that is
                // fewer.
                foreach (var step in billRateSteps)
                {
                    if (minutes <= 0)
                    {
                        break;
                    }

                    if (step.Action != BillRateStepAction.TransferToNextStep)
                    {
                        total += step.Charge;
                    }

                    // With steps at 0 (rate 60) and 30 (rate 120) and 61 minutes: step 0 bills 60
                    // * 30 / 60 = 30 and leaves 31; the last step bills 120 * 31 / 60 = 62, for 92
                    // in total.
                    var nextStep = billRateSteps
                        .Where(x => x.Minute > step.Minute)
                        .FirstOrDefault();
                    if (nextStep != null)
                    {
                        var diffMinutes = nextStep.Minute - step.Minute;
                        var totalRate = 0m;
                        if (minutes >= diffMinutes)
                        {
                            totalRate = step.Rate * diffMinutes / 60;
                            minutes -= diffMinutes;
                        }
                        else
                        {
                            totalRate = step.Rate * minutes / 60;
                            minutes -= minutes;
                        }

                        total += totalRate;
                    }
                    else
                    {
                        // A last step that transfers sends billing back to its TargetMinute, so
                        // the stretch from the target up to this step repeats.
                        if (step.Action == BillRateStepAction.TransferToNextStep)
                        {
                            var stepMinuteStart = step.Minute;
                            var stepMinuteEnd = step.TargetMinute;
                            var nextMinute = billRateSteps.FirstOrDefault(x => x.Minute == stepMinuteEnd);
                            var stepsIterated = billRateSteps
                                .OrderBy(x => x.Minute)
                                .Where(x => x.Minute >= stepMinuteEnd)
                                .ToList();
                            if (nextMinute == null)
                            {
                                // When no step sits exactly at the target, one is inserted there
                                // that takes its rate from the first step at or before the target,
                                // so the loop has a starting point.
                                var maxRemaining = billRateSteps
                                    .Where(x => x.Minute <= stepMinuteEnd)
                                    .FirstOrDefault();
                                var insertedStep = new BillRateStep
                                {
                                    Minute = stepMinuteEnd
                                };
                                if (maxRemaining != null)
                                {
                                    insertedStep.Rate = maxRemaining.Rate;
                                }

                                stepsIterated.Insert(0, insertedStep);
                            }

                            // Loop length in minutes: a transfer step at minute 60 with target 30
                            // gives a 30-minute cycle.
                            var diffMinutes = stepMinuteStart - stepMinuteEnd;
                            if (minutes >= diffMinutes)
                            {
                                // rateInLoop is the cost of one full cycle: charges plus rate over
                                // each span between the looped steps.
                                var rateInLoop = 0m;
                                foreach (var stepInLoop in stepsIterated)
                                {
                                    if (stepInLoop.Action != BillRateStepAction.TransferToNextStep)
                                    {
                                        rateInLoop += stepInLoop.Charge;
                                        var nextStepInLoop = stepsIterated.Where(x => x.Minute > stepInLoop.Minute)
                                            .FirstOrDefault();
                                        if (nextStepInLoop != null)
                                        {
                                            var diffInLoopMinutes = nextStepInLoop.Minute - stepInLoop.Minute;
                                            var ratePerMinute = diffInLoopMinutes * stepInLoop.Rate / 60;
                                            rateInLoop += ratePerMinute;
                                        }
                                    }
                                }

                                // Whole cycles are billed at once by integer division; 75 minutes
                                // with a 30-minute cycle gives 2 cycles and leaves 15 minutes.
                                var loopQty = minutes / diffMinutes;
                                var initialSubtraction = loopQty * diffMinutes;
                                var totalInLoop = loopQty * rateInLoop;
                                minutes -= initialSubtraction;
                                total += totalInLoop;
                            }

                            // The leftover minutes are billed step by step from the target onward,
                            // with next steps looked up in the ordered step list.
                            foreach (var stepInLoop in stepsIterated)
                            {
                                if (minutes <= 0)
                                {
                                    break;
                                }

                                if (stepInLoop.Action != BillRateStepAction.TransferToNextStep)
                                {
                                    total += stepInLoop.Charge;
                                }

                                var nextStepInLoop =
                                    billRateSteps
                                        .Where(x => x.Minute > stepInLoop.Minute)
                                        .FirstOrDefault();
                                if (nextStepInLoop != null)
                                {
                                    var diffMinutesInLoop = nextStepInLoop.Minute - stepInLoop.Minute;
                                    var totalRateInLoop = 0m;
                                    if (minutes >= diffMinutesInLoop)
                                    {
                                        totalRateInLoop = stepInLoop.Rate * diffMinutesInLoop / 60;

                                        minutes -= diffMinutesInLoop;
                                    }
                                    else
                                    {
                                        totalRateInLoop = stepInLoop.Rate * minutes / 60;

                                        minutes -= minutes;
                                    }

                                    total += totalRateInLoop;
                                }
                            }
                        }
                        else
                        {
                            // The last step has no end, so it bills every remaining minute at its
                            // rate.
                            var totalRate = step.Rate * minutes / 60;
                            total += totalRate;
                            minutes -= minutes;
                        }
                    }
                }

                return total;
            }

            // Non-step rates: ChargeEvery and ChargeAfter are minutes, converted to seconds here.
            var chargeDuration = billRate.ChargeEvery * 60d;
            var chargeAfter = billRate.ChargeAfter * 60d;
            var rate = billRate.Rate;
            double test = 0;
            var div = chargeAfter / chargeDuration;
            var div2 = Math.Truncate(div);
            // Only whole ChargeEvery intervals completed after the first boundary past ChargeAfter
            // are billed. With ChargeEvery 15 and ChargeAfter 0, 2000 seconds give two intervals,
            // so 1800 seconds are billed.
            if (seconds >= (div2 + 1) * chargeDuration)
            {
                double addSeconds = 0;
                // When ChargeAfter is not a whole number of intervals, the boundary is rounded up
                // and the part from ChargeAfter to it is billed too. With ChargeEvery 15 and
                // ChargeAfter 20, 3000 seconds give 600 plus 900, so 1500 seconds are billed.
                if (div2 != div)
                {
                    div2++;
                    addSeconds = div2 * chargeDuration - chargeAfter;
                }

                var divTest = (int) ((seconds - (div2 * chargeDuration)) / chargeDuration);
                test = (divTest * chargeDuration) + addSeconds;
            }

            // Rate is per hour, so the billed seconds are divided by 3600.
            var amount = (decimal) test * rate / 3600;
            // Only the first use of the rate adds StartFee and raises the amount to at least
            // MinimumFee.
            if (isFirstUse)
            {
                amount += billRate.StartFee;
                if (amount < billRate.MinimumFee)
                {
                    amount = billRate.MinimumFee;
                }
            }

            return amount;
        }

        /// <summary>
        /// Prices desiredSeconds as far as balance allows; maxSeconds reports how many seconds are
        /// actually covered.
        /// </summary>
        private static decimal BillRateGetMoneyForTime(
            BillRate billRate,
            decimal balance,
            int desiredSeconds,
            out double? maxSeconds,
            bool isFirstRateUsage = false)
        {
            // BillRateGetTimeForMoney gives the seconds the balance can pay for under this rate.
            var affordableSeconds = BillRateGetTimeForMoney(billRate, balance, isFirstRateUsage);
            // Only when the balance covers more than desired is the real cost returned; if it
            // covers exactly the desired time or less, the whole balance is returned and
            // maxSeconds is the affordable time.
            if (affordableSeconds > desiredSeconds)
            {
                maxSeconds = desiredSeconds;
                return BillRateGetMoneyForTime(billRate, desiredSeconds, isFirstRateUsage);
            }
            else
            {
                maxSeconds = affordableSeconds;
            }

            return balance;
        }
    }
}
