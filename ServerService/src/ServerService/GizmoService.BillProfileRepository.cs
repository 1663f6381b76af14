/*
 * Converts between money and billed time under a bill profile whose rates change over the week.
 * BillProfileGetTimeForUser loads the profile's rates and turns the start time into a second of
 * the week. It then calls the map-based BillRateGetTimeForMoney, which walks the week's rate
 * intervals in order, skips whole weeks at once and wraps past the week's end. The map-based
 * BillRateGetMoneyForTime walks the same intervals in the other direction, from seconds to money.
 * Inside one interval, both defer to per-rate overloads that price a single BillRate by its hourly
 * rate or by its per-minute steps. A null result means the money never runs out.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SharedLib;
using SharedLib.Commands;
using Microsoft.EntityFrameworkCore;
using System.Diagnostics.Eventing.Reader;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Xml.Linq;
using CoreLib;

using ServerService;

namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, Microsoft.Extensions.Hosting.IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, Gizmo.DAL.IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, Gizmo.DAL.IDBRepository, Gizmo.DAL.Contexts.IGizmoDbContextProviderConcrete, Gizmo.Server.Services.Repositories.IEventSource, Gizmo.Server.Services.IClientEventMessageProcessorService, Gizmo.Server.Services.Repositories.IDatabaseLogService, Gizmo.Server.Services.Repositories.IDatabaseTransactionsService
    {
        /// <summary>
        /// Returns minutes of play that the amount buys. It returns 0 when the amount is not
        /// positive or the user has no bill profile, and null when the time is unlimited.
        /// </summary>
        private double? BillProfileGetTimeForUser(int userId, decimal amount, DateTime startTime, DefaultDbContext cx, bool isFirstUse = false)
        {
            ThrowIfContextIsNull(cx);
            if (amount <= 0)
                return 0;
            var user = cx.DemandFind<UserMember>(userId);


            // The profile is resolved only after DemandFind, so the user row has been looked up
            // before any rates are read.
            var billProfileId = BillProfileIdGetForUser(userId, cx);


            if (!billProfileId.HasValue)
                return 0;
 
            // Steps, days and times are eagerly loaded because the weekly map and the per-rate
            // pricing read them after this query. Keying by Id lets the weekly map's rate ids
            // index straight into this dictionary.
            var billRates = cx.BillRates.Include(c => c.BillRateSteps).Include(rate => rate.Days).ThenInclude(time => time.Times).Where(x => x.BillProfileId == billProfileId).ToDictionary(x => x.Id, y => y); 
            var billRateWeeklyMap = BillRateWeeklyMap(billRates.Values);
            var billRateMaxMap = BillRateMaxMap(billRates.Values);
            // The start time becomes an offset in seconds from the start of its week, the same
            // scale as the weekly map's keys.
            var weeklyDaySecond = (int)startTime.WeeklySecond();
            // No rate is active yet, so nothing already spent is carried into the first interval.
            var seconds = BillRateGetTimeForMoney(billRates,billRateWeeklyMap, billRateMaxMap,  amount,weeklyDaySecond  , null, 0,  isFirstUse);
            var minutes = 60;
            // Seconds become minutes, for example 5400 seconds gives 90. A null (unlimited) result
            // stays null.
            return seconds.HasValue ? seconds.Value / minutes : null;
            

        }



        /// <summary>
        /// Returns seconds that the amount buys, starting at weeklyDaySecond, or null when it is
        /// unlimited. The weekly map is read as interval start second to rate id. Walks later in
        /// the week take entries in the map's enumeration order, so that order must ascend by key.
        /// </summary>
        private double? BillRateGetTimeForMoney(
            Dictionary<int, BillRate> billRates,
            Dictionary<int, int> billRateWeeklyMap,
            Dictionary<int, decimal> billRateMaxMap,
            decimal amount,
            int weeklyDaySecond,
             int? activeRateId,
            int secondsOnActiveRate,
            bool isFirstUse = false
            )
        {

            double? result = 0;


            // Finds the rate in force at this second. currentTimeLeft is how long its interval
            // still runs, or null when it has no end.
            int billRateSecond = BillRateGetWeeklyGet(billRateWeeklyMap, weeklyDaySecond, out int? currentTimeLeft);
            BillRate billRate = billRates[billRateSecond];


            decimal moneyOnCurrentTime = 0;
            // When the current rate is the one already running, the seconds spent on it are priced
            // first. Pricing then continues from that point of its schedule rather than from a
            // fresh start.
            if (billRateSecond == activeRateId)
            {

                moneyOnCurrentTime = BillRateGetMoneyForTime(billRate, secondsOnActiveRate, isFirstUse);
            }
            else
            {
                // A different rate starts fresh, so the seconds spent on the old rate must not be
                // subtracted later.
                secondsOnActiveRate = 0;
            }
            if (!currentTimeLeft.HasValue)
            {
                var amountHolder = amount + moneyOnCurrentTime;
                // The money and the amount already charged are priced together, and the seconds
                // already used are then taken off. If the rate's entry in the max map is not above
                // that total, the time counts as unlimited.
                if (billRateMaxMap[billRateSecond] > amountHolder)
                {
                    result = BillRateGetTimeForMoney(billRate, amountHolder, isFirstUse) - secondsOnActiveRate;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                // remainMoneyTime is what the rest of the current interval costs beyond what was
                // already charged.
                var charge = BillRateGetMoneyForTime(billRate, secondsOnActiveRate + currentTimeLeft.Value, isFirstUse);
                var remainMoneyTime = charge - moneyOnCurrentTime;
                // The money runs out inside this interval, so it is priced like an open-ended
                // rate.
                if (remainMoneyTime > amount)
                {
                    var amountHolder = amount + moneyOnCurrentTime;
                    if (billRateMaxMap[billRateSecond] > amountHolder)
                    {
                        result = BillRateGetTimeForMoney(billRate, amountHolder, isFirstUse) - secondsOnActiveRate;
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    // The whole remaining interval is bought.
                    amount -= remainMoneyTime;
                    result += currentTimeLeft.Value;
                    // Later intervals are priced without the first-use start fee, so it is charged
                    // once only.
                    isFirstUse = false;
                    decimal sum = 0;

                    // Adds up the price of one full week, interval by interval. The remaining time
                    // at each key is taken as the length of the interval that starts there, and
                    // each key must yield a value.
                    foreach (var item in billRateWeeklyMap)
                    {
                        BillRateGetWeeklyGet(billRateWeeklyMap, item.Key, out int? restSeconds);
                        var billRateTmp = billRates[item.Value];
                        decimal moneyInSec = BillRateGetMoneyForTime(billRateTmp, restSeconds.Value, isFirstUse);
                        sum += moneyInSec;
                    }

                    // A week that costs nothing never uses up the money, so the time is unlimited.
                    if (sum == 0)
                        return null;
                    {



                        // Whole weeks are bought at once. Example: amount 50 and a week sum of 20
                        // give 2 weeks, which adds 1209600 seconds and leaves 10.
                        if (sum <= amount)
                        {
                            decimal sumRes = amount / sum;
                            int emptyWeeks = (int)Math.Truncate(sumRes);
                            amount -= emptyWeeks * sum;
                            result += emptyWeeks * 604800;
                        }

                        var added = false;
                        // Continues with the intervals after the start point in the same week,
                        // buying each whole one while the money lasts.
                        foreach (var item in billRateWeeklyMap.Where(x => x.Key > weeklyDaySecond))
                        {
                            billRateSecond = BillRateGetWeeklyGet(billRateWeeklyMap, item.Key, out int? restSeconds);
                            billRate = billRates[billRateSecond];
                            decimal moneyInSec = BillRateGetMoneyForTime(billRate, restSeconds.Value, isFirstUse);
                            if (moneyInSec > amount)
                            {
                                // A partial interval is priced alone, and the same max check as
                                // above decides between that time and unlimited time.
                                if (billRateMaxMap[billRateSecond] > amount)
                                {
                                    result += BillRateGetTimeForMoney(billRate, amount, isFirstUse);

                                    added = true;
                                    break;
                                }
                                else
                                {
                                    return null;
                                }

                            }
                            else
                            {
                                result += restSeconds;
                                amount -= moneyInSec;
                            }

                        }
                        // The money outlasted the week's end, so the walk wraps to the first
                        // intervals of the week. Because the leftover money is below one week's
                        // price, this walk is expected to stop inside it.
                        if (!added)
                        {
                            var firstOne = billRateWeeklyMap.First();
                            var lastOne = billRateWeeklyMap.Last();
                            var listOfWeeksRange = billRateWeeklyMap.ToList();
                            // When the first and last entries carry the same rate id, the first
                            // entry is left out of the wrapped walk.
                            if (firstOne.Value == lastOne.Value)
                            {
                                listOfWeeksRange = listOfWeeksRange.Skip(1).ToList();
                            }

                            foreach (var item in listOfWeeksRange)
                            {
                                billRateSecond = BillRateGetWeeklyGet(billRateWeeklyMap, item.Key, out int? restSeconds);
                                billRate = billRates[billRateSecond];
                                decimal moneyInSec = BillRateGetMoneyForTime(billRate, restSeconds.Value, isFirstUse);
                                if (moneyInSec > amount)
                                {
                                    if (billRateMaxMap[billRateSecond] > amount)
                                    {
                                        result += BillRateGetTimeForMoney(billRate, amount, isFirstUse);
                                        break;
                                    }
                                    else
                                    {
                                        return null;
                                    }



                                }
                                else
                                {
                                    result += restSeconds;
                                    amount -= moneyInSec;
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }



        /// <summary>
        /// Prices a single rate: returns seconds that money buys on it, or null for unlimited time.
        /// A null rate throws. An OverflowException from the arithmetic or casts yields
        /// double.MaxValue.
        /// </summary>
        private double? BillRateGetTimeForMoney(BillRate billRate, decimal money, bool isFirst = false)
        {
            if (billRate == null) throw new ArgumentNullException(nameof(billRate));
            try
            {
                // Per-minute rates follow an ordered list of steps. Each step adds a one-off
                // Charge at its Minute and bills Rate per hour until the next step. Here the local
                // seconds counter holds minutes, and they become seconds only at the end.
                if (billRate.Options.HasFlag(SharedLib.BillRateOptionType.PerMinute))
                {
                        int? seconds = 0;


                        // A rate with no steps buys no time.
                        var orderdSteps = billRate.BillRateSteps.OrderBy(x => x.Minute);
                        if (orderdSteps.Count() <= 0)
                            return 0;
                        var firstStep = orderdSteps.First();
                        // Minutes look 1-based: a step at minute 1 means 0 minutes have elapsed.
                        seconds += firstStep.Minute - 1;
                        foreach (var step in orderdSteps)
                        {


                            // Back steps carry no charge here. Once a charge can't be paid, the
                            // counted minutes stand.
                            if (step.Action != BillRateStepAction.Back)
                                money -= step.Charge;
                            if (money < 0)
                                break;
                            var stepAfter = orderdSteps.Where(x => x.Minute > step.Minute).FirstOrDefault();
                            // A free step before another step jumps the counter to that step's
                            // start. A free final step means unlimited time.
                            if (step.Action != BillRateStepAction.Back && step.Rate <= 0)
                            {
                                if (stepAfter != null)
                                {
                                    seconds = stepAfter.Minute - 1;
                                    continue;
                                }

                                else
                                {
                                    seconds = null;
                                    break;
                                }


                            }
                            if (stepAfter != null)
                            {
                                var secondsBetweenSteps = stepAfter.Minute - step.Minute;
                                // The segment cost is the hourly rate times its length in minutes
                                // over 60. Example: Rate 6 over a 10-minute gap costs 1.
                                var minuteRate = (step.Rate * secondsBetweenSteps) / 60;
                                if (money - minuteRate >= 0)
                                {
                                    money -= minuteRate;
                                    seconds += secondsBetweenSteps;
                                    continue;
                                }
                                else
                                {
                                    // The money that is left buys part of the segment. Example:
                                    // 0.5 at Rate 6 gives 60 × 0.5 / 6 = 5 minutes.
                                    var secondsLeftOnStep = (int)(60 * money / step.Rate);
                                    seconds += secondsLeftOnStep;

                                    break;
                                }
                            }
                            else
                            {
                                // A final Back step repeats the schedule from TargetMinute up to
                                // its own Minute for as long as the money lasts.
                                if (step.Action == BillRateStepAction.Back)
                                {
                                    var minutes = step.Minute;

                                    var targetStep = orderdSteps.Where(x => x.Minute == step.TargetMinute).FirstOrDefault();

                                    // The loop body is every step from the target minute on, and
                                    // it includes the Back step itself.
                                    var listOfStepsAfter = orderdSteps.OrderBy(x => x.Minute).Where(x => x.Minute >= step.TargetMinute).ToList();
                                    // When no step starts exactly at the target, one is made
                                    // there. It takes the rate of the last step at or before the
                                    // target, or the default rate when no such step exists.
                                    if (targetStep == null)
                                    {
                                        var lastMinuteStep = orderdSteps.Where(x => x.Minute <= step.TargetMinute).LastOrDefault();
                                        var createdMinuteStep = new BillRateStep()
                                        {
                                            Minute = step.TargetMinute,

                                        };
                                        if(lastMinuteStep!=null)
                                        { 
                                            createdMinuteStep.Rate = lastMinuteStep.Rate; 
                                        } 
                                        listOfStepsAfter.Insert(0, createdMinuteStep);

                                    }


                                    decimal totalMoney = 0;


                                    // Sums the price of one loop: each non-Back step's charge plus
                                    // its segment up to the next step in the loop.
                                    foreach (var stepInLoop in listOfStepsAfter)
                                    {
                                        if (stepInLoop.Action != BillRateStepAction.Back)
                                        {
                                            totalMoney += stepInLoop.Charge;

                                            var stepBetween = listOfStepsAfter.Where(x => x.Minute > stepInLoop.Minute).FirstOrDefault();
                                            if (stepBetween != null)
                                            {
                                                var secondsBetweenSteps = stepBetween.Minute - stepInLoop.Minute;
                                                var minuteRate = (stepInLoop.Rate * (decimal)secondsBetweenSteps) / 60;
                                                totalMoney += minuteRate;
                                            }

                                        }
                                    }
                                    // A loop that costs nothing never uses up the money, so the
                                    // time is unlimited.
                                    if (totalMoney == 0)
                                        return null;
                                    // Whole loops are paid first. Example: a loop from minute 30
                                    // to 60 costing 3, with money 10, runs 3 times, adds 90
                                    // minutes and leaves 1.
                                    var loopTimes = money /
                                         totalMoney;


                                    var realLoopTimes = (int)Math.Truncate(loopTimes);


                                    var loopPrice = realLoopTimes * totalMoney;
                                    money -= loopPrice;

                                    var secondsLeftPart = realLoopTimes * (minutes - step.TargetMinute);
                                    seconds += secondsLeftPart;

                                    // The leftover money is walked through one more partial loop,
                                    // segment by segment, exactly as in the main walk.
                                    foreach (var stepInLoop in listOfStepsAfter)
                                    {

                                        money -= stepInLoop.Charge;

                                        if (money < 0)
                                            break;
                                        var stepBetween = listOfStepsAfter.Where(x => x.Minute > stepInLoop.Minute).FirstOrDefault();
                                        if (stepBetween != null)
                                        {
                                            var secondsBetweenSteps = stepBetween.Minute - stepInLoop.Minute;
                                            var minuteRate = (stepInLoop.Rate * secondsBetweenSteps) / 60;
                                            if (money - minuteRate >= 0)
                                            {
                                                money -= minuteRate;
                                                seconds += secondsBetweenSteps;
                                                continue;
                                            }
                                            else
                                            {
                                                var secondsLeftOnStep = (int)(60 * money / stepInLoop.Rate);
                                                seconds += secondsLeftOnStep;

                                                break;
                                            }
                                        }


                                    }
                                     

                                }
                                else
                                {

                                    // After a last non-Back step the schedule stays at its rate,
                                    // so all the money left goes at that rate.
                                    var secondsLeftOnStep = (int)(60 * money / step.Rate);
                                    seconds += secondsLeftOnStep;

                                    break;
                                }
                            }

                        }
                        // Minutes are turned into seconds, and null stays null.
                        var result = seconds == null ? (double?)null : seconds * 60;

                        return result;
                }
                else
                {
                        // Flat rates bill Rate per hour. ChargeEvery and ChargeAfter are
                        // multiplied by 60 here to become seconds.
                        var startFee = billRate.StartFee;
                        var minFee = billRate.MinimumFee;
                        var chargeEveryMinutes = billRate.ChargeEvery * 60;
                        var chargeAfterMinutes = billRate.ChargeAfter * 60;

                        // On first use, money below the start fee or the minimum fee buys nothing.
                        // Otherwise the start fee is taken off before the time is computed.
                        if (isFirst)
                        {
                            if (money < startFee)
                                return 0;
                            if (money < minFee)
                                return 0;
                            money -= startFee;
                        }
                        var rate = billRate.Rate;
                        // A zero or negative rate makes time unlimited.
                        if (rate <= 0)
                            return null;
                        int res = 0;

                        // The decimal-to-int cast throws OverflowException for very large sums,
                        // which the catch turns into double.MaxValue.
                        res = (int)((money * 3600M) / rate);
                        res += chargeAfterMinutes;
                        var res2 = res / chargeEveryMinutes;
                        // Rounds to a ChargeEvery block boundary less one minute, so ChargeEvery
                        // must be nonzero. Example: 1800 seconds with 900-second blocks gives
                        // (2+1) × 900 − 60 = 2640.
                        res = (res2 + 1) * chargeEveryMinutes - 60;
                        return res;

                }

            }
            catch (OverflowException)
            {

                return double.MaxValue;
            }
        }




        /// <summary>
        /// Returns what the given seconds cost from weeklyDaySecond onward, across rate intervals
        /// and weeks. It returns 0 for non-positive seconds and decimal.MaxValue on overflow.
        /// </summary>
        private decimal? BillRateGetMoneyForTime(Dictionary<int, BillRate> billRates,
            Dictionary<int, int> billRateWeeklyMap,
            int seconds,
            int weeklyDaySecond,
            int? activeRateId, int secondsOnActiveRate,


            bool isFirstUse = false
            )
        {

            if (seconds <= 0)
                return 0;
            try
            {
                decimal result = 0;

                // Uses the same lookup and active-rate carry-over as the map-based time method, so
                // the two stay symmetric.
                int ratSecond = BillRateGetWeeklyGet(billRateWeeklyMap, weeklyDaySecond, out int? currentTimeLeft);
                BillRate billRate = billRates[ratSecond];
                decimal moneyOnCurrentTime = 0;
                if (ratSecond == activeRateId)
                {
                    moneyOnCurrentTime = BillRateGetMoneyForTime(billRate, secondsOnActiveRate, isFirstUse);
                }
                else
                {
                    secondsOnActiveRate = 0;
                }

                // Time that fits in the current interval is priced as one span on its rate, less
                // the amount already charged.
                if (!currentTimeLeft.HasValue || seconds <= currentTimeLeft)
                {
                    result = BillRateGetMoneyForTime(billRate, seconds + secondsOnActiveRate, isFirstUse) - moneyOnCurrentTime;
                }
                else
                {


                    // Otherwise the rest of the interval is charged and those seconds are taken
                    // off the count.
                    var charge = BillRateGetMoneyForTime(billRate, currentTimeLeft.Value + secondsOnActiveRate, isFirstUse);

                    result += charge - moneyOnCurrentTime;
                    seconds -= currentTimeLeft.Value;
                    isFirstUse = false;
                    // Whole weeks are charged at the summed weekly price. Example: 1300000 seconds
                    // is 1 week at the week's sum, leaving 695200 seconds.
                    if (seconds >= 604800)
                    {
                        decimal sum = 0;
                        foreach (var item in billRateWeeklyMap)
                        {
                            BillRateGetWeeklyGet(billRateWeeklyMap, item.Key, out int? restSeconds);
                            var billRateTmp = billRates[item.Value];
                            var moneyInSec = BillRateGetMoneyForTime(billRateTmp, restSeconds.Value, isFirstUse);
                            sum += moneyInSec;
                        }
                        var weeks = seconds / 604800;


                        result += weeks * sum;
                        seconds -= weeks * 604800;
                    }


                    // Charges the later intervals of the same week, each for its full length or
                    // for the seconds left, whichever is smaller.
                    foreach (var item in billRateWeeklyMap.Where(x => x.Key > weeklyDaySecond))
                    {
                        if (seconds <= 0)
                            break;
                        var billRateTmp = billRates[item.Value];
                        BillRateGetWeeklyGet(billRateWeeklyMap, item.Key, out int? restSeconds);
                        var intervalInSeconds = seconds > restSeconds ? restSeconds.Value : seconds;
                        var moneyInSec = BillRateGetMoneyForTime(billRateTmp, intervalInSeconds, false);
                        seconds -= intervalInSeconds;
                        result += moneyInSec;
                    }

                    // Wraps to the start of the week for any seconds still left, leaving out the
                    // first entry when it has the same rate id as the last, as in the time walk.
                    var firstOne = billRateWeeklyMap.First();
                    var lastOne = billRateWeeklyMap.Last();
                    var listOfWeeksRange = billRateWeeklyMap.ToList();
                    if (firstOne.Value == lastOne.Value)
                    {
                        listOfWeeksRange = listOfWeeksRange.Skip(1).ToList();
                    }
                    foreach (var item in listOfWeeksRange)
                    {
                        if (seconds <= 0)
                            break;
                        var billRateTmp = billRates[item.Value];
                        BillRateGetWeeklyGet(billRateWeeklyMap, item.Key, out int? restSeconds);
                        var intervalInSeconds = seconds > restSeconds ? restSeconds.Value : seconds;
                        var moneyInSec = BillRateGetMoneyForTime(billRateTmp, intervalInSeconds, isFirstUse);
                        seconds -= intervalInSeconds;
                        result += moneyInSec;
                    }
                }



                return result;
            }
            catch (OverflowException)
            {
                // Overflow while summing gives the largest decimal instead of an exception.
                return decimal.MaxValue;
            }
        }


    }
}
